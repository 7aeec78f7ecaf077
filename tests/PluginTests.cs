/*
 * Runs the plug-in from start to end under xUnit against the stub engine. Each fact loads it
 * through Load, drives the example scene's objects and reads the result back from Cursor.texture
 * through Shape. Load sets the saved choice before adding a fresh Plugin component. It builds the
 * scene only once per test instance, so a later Load in the same test keeps the same objects.
 * Dispose removes the loader, the scene and XCURSOR_SIZE, so state held by the process does not
 * carry over into the next test.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WiresNativeCursorSupport;
using Xunit;

/// <summary>
/// Each test loads the plug-in as the mod loader does and plays the game's calls through the
/// example's scene. The plug-in's state is static, so the tests share one class and run in turn.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The PlayerPrefs key for the on/off choice; after OK the tests expect 1 for on and 0 for off.
    /// </summary>
    private const string PrefKey = "WireNativeCursorSupport";
    /// <summary>
    /// The loader object for this test instance: Load swaps the Plugin on it, and Dispose destroys
    /// it together with any plug-in it holds.
    /// </summary>
    private readonly GameObject _loader = new GameObject("BepInEx_Manager");
    private GameScene _game;

    /// <summary>(Re)loads the plug-in with the given saved choice (null: none saved).</summary>
    private GameScene Load(int? saved = null)
    {
        // On the first Load, GetComponent gives null, and Destroy returns at once on null. A
        // reload tears down the old plug-in, so only one is ever live.
        UnityEngine.Object.Destroy(_loader.GetComponent<Plugin>());
        // The value must be in place before AddComponent, because the plug-in's Awake and OnEnable
        // run inside that call (the loader is active) and the tests check the cursor right after
        // it.
        if (saved == null) PlayerPrefs.DeleteKey(PrefKey);
        else PlayerPrefs.SetInt(PrefKey, saved.Value);
        _loader.AddComponent<Plugin>();
        // xUnit makes a new class instance per test, so each test gets its own scene, while
        // repeated Loads within one test reuse it.
        return _game ??= new GameScene();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_loader);
        // Destroying Root runs OnDisable and OnDestroy on its behaviours and drops them from the
        // stub's static live list; otherwise StepFrame would keep driving them in later tests.
        if (_game != null) UnityEngine.Object.Destroy(_game.Root);
        // Clearing the variable keeps later tests from inheriting the size set in
        // ThemeCursorsFollowTheSizeAndAnimate.
        Environment.SetEnvironmentVariable("XCURSOR_SIZE", null);
    }

    /// <summary>The theme's cursor name that is shown, or null for the game's own cursor.</summary>
    private static string Shape() => Cursor.texture == null ? null
        : Cursor.texture.name.Replace("WireNativeCursor_Linux_", "").Replace("_desktop_size", "");

    [Fact]
    public void StartShowsTheArrowUnlessTurnedOff()
    {
        // With no saved choice the plug-in counts as on, and the arrow is shown at once.
        Load();
        Assert.Equal("left_ptr", Shape());
        // Any saved value but 1 is off.
        Load(saved: 2);
        Assert.Null(Shape());
    }

    [Fact]
    public async Task SettingsRowPreviewsStoresAndRestores()
    {
        GameScene game = Load();
        game.Settings.Initialize();
        // The second call must neither add another row nor move the first one.
        game.Settings.Initialize();
        Transform row = game.BlockToggle.transform.parent.Find("WireNativeCursor");
        // The new row sits directly after the block toggle: with the toggle at 0, the row is at 1.
        Assert.Equal(game.BlockToggle.transform.GetSiblingIndex() + 1, row.GetSiblingIndex());
        // One row only: the OK button follows block toggle and row.
        Assert.Equal(2, game.OkButton.transform.GetSiblingIndex());
        Assert.Equal("Native System Cursor", row.Find("Label").GetComponent<TMP_Text>().text);
        Assert.Equal("Block toggle", game.BlockToggle.transform.Find("Label").GetComponent<TMP_Text>().text);

        // Opening the tab links the navigation in a chain from block toggle to row to OK button,
        // so moving up or down passes through the new row.
        game.Settings.OnTabOpen(game.OkButton);
        Toggle toggle = row.GetComponent<Toggle>();
        Assert.Same(toggle, game.BlockToggle.navigation.selectOnDown);
        Assert.Same(game.BlockToggle, toggle.navigation.selectOnUp);
        Assert.Same(game.OkButton, toggle.navigation.selectOnDown);
        Assert.Same(toggle, game.OkButton.navigation.selectOnUp);

        Assert.True(toggle.isOn);
        // Changing the toggle already takes effect before OK, as a preview.
        toggle.isOn = false;
        Assert.Null(Shape());
        // Back throws the preview away: the toggle returns to the stored on and the arrow comes
        // back.
        game.Settings.OnBack();
        Assert.True(toggle.isOn);
        Assert.Equal("left_ptr", Shape());

        toggle.isOn = false;
        await game.Settings.OnOkAsync();
        // The default of -1 makes a missing key fail here instead of passing as 0.
        Assert.Equal(0, PlayerPrefs.GetInt(PrefKey, -1));
        // Back after OK keeps the choice that was stored.
        game.Settings.OnBack();
        Assert.Null(Shape());
        toggle.isOn = true;
        await game.Settings.OnOkAsync();
        Assert.Equal(1, PlayerPrefs.GetInt(PrefKey, -1));
        Assert.Equal("left_ptr", Shape());
    }

    [Fact]
    public void ShapeFollowsTheGame()
    {
        GameScene game = Load();
        // Each assertion runs right after the event with no frame stepped, so the shape changes
        // inside the event call itself.
        GameScene.Enter(game.FilledSlot);
        Assert.Equal("pointer", Shape());
        GameScene.Enter(game.EmptySlot);
        Assert.Equal("left_ptr", Shape());
        GameScene.Enter(game.TextField.gameObject);
        Assert.Equal("text", Shape());
        GameScene.Exit(game.TextField.gameObject);
        Assert.Equal("left_ptr", Shape());

        // Dragging an item and dragging the map both show grabbing; SetupDragItem with null ends
        // the item drag.
        game.Inventory.SetupDragItem(new ItemDrop.ItemData());
        Assert.Equal("grabbing", Shape());
        game.Inventory.SetupDragItem(null);
        game.Map.OnMapLeftDown();
        Assert.Equal("grabbing", Shape());
        game.Map.OnMapLeftUp();
        game.Inventory.OnCraftPressed();
        Assert.Equal("progress", Shape());
        game.Inventory.DoCrafting();
        Assert.Equal("left_ptr", Shape());
        game.Inventory.OnCraftPressed();
        // A cancelled craft removes progress just as a finished one does.
        game.Inventory.OnCraftCancelPressed();
        Assert.Equal("left_ptr", Shape());
        // The loading object becoming active shows wait with no frame step.
        game.StartScreen.m_loading.SetActive(true);
        Assert.Equal("wait", Shape());
        game.StartScreen.m_loading.SetActive(false);
        Assert.Equal("left_ptr", Shape());
    }

    [Fact]
    public void HoverRules()
    {
        GameScene game = Load();
        // Order: wait, working, move, hover, arrow.
        GameScene.Enter(game.FilledSlot);
        game.Inventory.SetupDragItem(new ItemDrop.ItemData());
        game.Inventory.OnCraftPressed();
        game.StartScreen.m_pleaseWait.SetActive(true);
        Assert.Equal("wait", Shape());
        // Each release uncovers the next rule down: without wait, progress shows; after crafting
        // ends, grabbing; after the drag ends, the slot hover that was still held.
        game.StartScreen.m_pleaseWait.SetActive(false);
        Assert.Equal("progress", Shape());
        game.Inventory.DoCrafting();
        Assert.Equal("grabbing", Shape());
        game.Inventory.SetupDragItem(null);
        Assert.Equal("pointer", Shape());

        // A late exit from an older hover keeps the newer one.
        GameScene.Enter(game.TextField.gameObject);
        GameScene.Enter(game.FilledSlot);
        GameScene.Exit(game.TextField.gameObject);
        Assert.Equal("pointer", Shape());

        // A hidden inventory drops its slot's hover but keeps a text field's; crafting stops.
        game.Inventory.OnCraftPressed();
        // If crafting did not stop here, progress would still be shown after Hide.
        game.Inventory.Hide();
        Assert.Equal("left_ptr", Shape());
        GameScene.Enter(game.TextField.gameObject);
        game.Inventory.Hide();
        Assert.Equal("text", Shape());

        // A disabled selectable drops its hover; one that can't be used gets no text shape.
        game.TextField.gameObject.SetActive(false);
        Assert.Equal("left_ptr", Shape());
        game.TextField.gameObject.SetActive(true);
        // The field stays active but can no longer be used, so the next Enter must not give text.
        game.TextField.interactable = false;
        GameScene.Enter(game.TextField.gameObject);
        Assert.Equal("left_ptr", Shape());
    }

    [Fact]
    public void ApiShowsTheHandUntilCleared()
    {
        GameScene game = Load();
        var button = new GameObject("ModButton");
        button.transform.parent = game.Root.transform;
        NativeCursorApi.SetHand(button);
        // A second SetHand on the same object must not add another handler: exactly one
        // IPointerEnterHandler is left.
        NativeCursorApi.SetHand(button);
        Assert.Single(button.GetComponents<IPointerEnterHandler>());
        GameScene.Enter(button);
        Assert.Equal("pointer", Shape());
        NativeCursorApi.Clear(button);
        // A frame is stepped before the check, so the arrow may come back through the plug-in's
        // Update rather than inside Clear.
        MonoBehaviour.StepFrame();
        Assert.Equal("left_ptr", Shape());
    }

    [Fact]
    public void ThemeCursorsFollowTheSizeAndAnimate()
    {
        GameScene game = Load();
        // With XCURSOR_SIZE unset, the test expects 24 px images.
        Assert.Equal(24, Cursor.texture.width);
        Vector2 hotspot24 = Cursor.hotspot;
        Environment.SetEnvironmentVariable("XCURSOR_SIZE", "48");
        // Reloading makes the plug-in read the size again and build new images.
        Load();
        Assert.Equal((48, 48), (Cursor.texture.width, Cursor.texture.height));
        // The theme has no 12 px images: the 24 px ones are scaled, hotspot with them.
        Environment.SetEnvironmentVariable("XCURSOR_SIZE", "12");
        Load();
        Assert.Equal((12, 12), (Cursor.texture.width, Cursor.texture.height));
        // Halving the 24 px images halves the hotspot too; for example, (6, 4) would become (3,
        // 2).
        Assert.Equal((hotspot24.x / 2, hotspot24.y / 2), (Cursor.hotspot.x, Cursor.hotspot.y));

        game.StartScreen.m_loading.SetActive(true);
        Texture2D first = Cursor.texture;
        // The 100 ms of real time let Time.unscaledTime move on, so the Update in the next frame
        // picks another frame of the wait animation and sets a different texture.
        Thread.Sleep(100);
        MonoBehaviour.StepFrame();
        Assert.Equal("wait", Shape());
        Assert.NotSame(first, Cursor.texture);
    }

    [Fact]
    public void OffAndUnloadGiveTheGameItsCursor()
    {
        GameScene game = Load();
        Texture2D arrow = Cursor.texture;
        game.Settings.Initialize();
        Toggle toggle = game.BlockToggle.transform.parent.Find("WireNativeCursor").GetComponent<Toggle>();
        toggle.isOn = false;
        Assert.Null(Shape());
        toggle.isOn = true;
        // Off and on again keeps the images it had.
        Assert.Same(arrow, Cursor.texture);

        GameScene.Enter(game.FilledSlot);
        game.StartScreen.m_loading.SetActive(true);
        // The slot hover and loading are both still active here, yet the unload must hand back the
        // game's cursor and destroy the textures it made; the stub's == then treats the old arrow
        // as null.
        UnityEngine.Object.Destroy(_loader.GetComponent<Plugin>());
        Assert.Null(Shape());
        Assert.True(arrow == null);
        // Unpatched, a hover no longer reaches the plug-in; its state was reset.
        GameScene.Exit(game.FilledSlot);
        GameScene.Enter(game.FilledSlot);
        Assert.Null(Shape());
        // Though the slot is still entered and loading is still active, the new plug-in shows the
        // arrow: it does not pick up either state when it loads.
        _loader.AddComponent<Plugin>();
        Assert.Equal("left_ptr", Shape());
    }

    [Fact]
    public void DesktopSizeComesFromKdeThenGtk()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        string temp = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(temp, ".config", "gtk-3.0"));
        File.WriteAllText(Path.Combine(temp, ".config", "gtk-3.0", "settings.ini"),
            "[Settings]\ngtk-cursor-theme-size=32\n");
        // HOME points at a throwaway folder, so the plug-in reads the test's kcminputrc and GTK
        // settings.ini instead of the user's own.
        Environment.SetEnvironmentVariable("HOME", temp);
        try
        {
            // KDE's cursorSize wins when it holds a usable number (48). An empty value, one out of
            // range (300) or one that is not a number (big) falls back to the GTK value of 32.
            foreach (var (kde, size) in new[] { ("cursorSize=48", 48), ("", 32), ("cursorSize=300", 32), ("cursorSize=big", 32) })
            {
                File.WriteAllText(Path.Combine(temp, ".config", "kcminputrc"), "[Mouse]\n" + kde + "\n");
                Load();
                Assert.Equal(size, Cursor.texture.width);
            }
        }
        finally
        {
            // This runs in finally, so a failed assertion never leaves HOME pointing at the
            // deleted folder.
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(temp, true);
        }
    }
}
