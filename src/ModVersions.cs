/*
 * Adds a version line and a Mods button to the main menu after FejdStartup.SetupGui, and the
 * setting can add or remove both at runtime through Apply. The button is a copy of the Settings
 * button with the copied listeners switched off. Link puts it into the menu's button array and,
 * with explicit navigation, between Settings and the button below. Clicking it builds a Jotunn
 * wood panel listing the BepInEx plugins and hides the menu list. Close, Escape, B or the main
 * menu going inactive destroys the panel and shows the list again.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace ValheimUtilsByAi.Features
{
  // Puts this mod's version (and the number of installed mods) under the game version in the
  // main menu, plus a Mods button below the Settings button that lists every installed mod
  // with its version, sorted by name.
  internal static class ModVersions
  {
    private const float Width = 520f;
    private const float Height = 640f;
    /// <summary>
    /// Access to the main menu's private button array, which Link rewrites.
    /// </summary>
    private static readonly AccessTools.FieldRef<FejdStartup, Button[]> MenuButtons =
        AccessTools.FieldRefAccess<FejdStartup, Button[]>("m_menuButtons");

    private static ConfigEntry<bool> _enabled;
    private static Button _settings;
    private static Button _button;
    /// <summary>
    /// The button that was below Settings, kept so Link can restore navigation when the Mods button
    /// is taken out.
    /// </summary>
    private static Selectable _below;
    private static GameObject _panel;

    public static void Bind(ConfigFile config)
    {
      _enabled = config.Bind("Interface", "ModVersions", true,
          "Shows this mod's version and the number of installed mods under the game version in the main menu, and adds a Mods button there that lists every installed mod with its version.");
      // Toggling the setting applies it at once.
      _enabled.SettingChanged += (_, _) => Apply();
    }

    // Adds the version line to the menu label (or takes it out) and shows or hides the button.
    private static void Apply()
    {
      var startup = FejdStartup.instance;
      if (startup == null)
        return;
      // The line is built the same way each time, so Replace removes an earlier copy before one is
      // added; applying twice still leaves one line.
      var line = $"\n{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} ({Chainloader.PluginInfos.Count} mods)";
      var label = startup.m_versionLabel;
      label.text = label.text.Replace(line, "") + (_enabled.Value ? line : "");
      if (_button != null)
      {
        _button.gameObject.SetActive(_enabled.Value);
        // Link runs on each Apply, so the button enters or leaves the menu array with the setting.
        Link(startup, _enabled.Value);
      }
      if (!_enabled.Value)
        ClosePanel();
    }

    // Adds the Mods button and the version line once the main menu is set up.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
    private static class AddToMainMenu
    {
      private static void Postfix(FejdStartup __instance)
      {
        // No menu is built when headless.
        if (GUIManager.IsHeadless())
          return;
        // Errors are logged, not thrown, so the rest of menu setup still runs.
        try
        {
          CreateButton(__instance);
          Apply();
        }
        catch (Exception ex)
        {
          Plugin.Log.LogError($"ModVersions: {ex}");
        }
      }
    }

    // The Mods button is a copy of the Settings button, placed right below it.
    private static void CreateButton(FejdStartup startup)
    {
      // Cleared first so a failed lookup leaves no button from an earlier menu.
      _button = null;
      // Settings is found by its persistent OnButtonSettings listener, not by its name.
      _settings = startup.m_menuList.GetComponentsInChildren<Button>(true)
          .FirstOrDefault(b => Enumerable.Range(0, b.onClick.GetPersistentEventCount())
              .Any(i => b.onClick.GetPersistentMethodName(i) == "OnButtonSettings"));
      if (_settings == null || _settings.GetComponentInChildren<TMP_Text>(true) == null)
      {
        Plugin.Log.LogWarning("ModVersions: no Settings button in the main menu, the Mods button was not added");
        return;
      }

      var button = UnityEngine.Object.Instantiate(_settings, _settings.transform.parent);
      button.name = "ModVersionsButton";
      button.transform.SetSiblingIndex(_settings.transform.GetSiblingIndex() + 1);
      // Gamepad components are removed from the copy.
      foreach (var pad in button.GetComponentsInChildren<UIGamePad>(true))
      {
        // Only a hint inside the copy is removed along with its gamepad component.
        if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(button.transform))
          UnityEngine.Object.Destroy(pad.m_hint);
        UnityEngine.Object.Destroy(pad);
      }
      // The copied listeners are switched off so the copy doesn't open Settings; only OpenPanel
      // runs.
      for (var i = 0; i < button.onClick.GetPersistentEventCount(); i++)
        button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
      button.onClick.AddListener(OpenPanel);
      button.GetComponentInChildren<TMP_Text>(true).text = "Mods";

      // Saved before Link changes Settings' navigation.
      _below = _settings.navigation.selectOnDown;
      var nav = button.navigation;
      nav.selectOnUp = _settings;
      nav.selectOnDown = _below;
      button.navigation = nav;
      _button = button;
    }

    // Puts the button into the menu's button list right after Settings (or takes it out) and,
    // with explicit navigation, links it between Settings and the button below.
    private static void Link(FejdStartup startup, bool on)
    {
      // The Mods button is taken out first, so running Link again never adds it twice; with on it
      // is put back right after Settings.
      var menu = MenuButtons(startup)
          ?.Where(b => b != _button)
          .ToList();
      var at = menu?.IndexOf(_settings) ?? -1;
      // If Settings isn't in the array, nothing changes.
      if (at < 0)
        return;
      if (on)
        menu.Insert(at + 1, _button);
      MenuButtons(startup) = menu.ToArray();
      // Navigation links are rewired only in explicit mode.
      if (_settings.navigation.mode != Navigation.Mode.Explicit)
        return;

      var nav = _settings.navigation;
      nav.selectOnDown = on ? _button : _below;
      _settings.navigation = nav;
      if (_below == null)
        return;
      nav = _below.navigation;
      nav.selectOnUp = on ? _button : _settings;
      _below.navigation = nav;
    }

    private static void OpenPanel()
    {
      var startup = FejdStartup.instance;
      // Only one panel at a time, and only while Jotunn's front GUI canvas exists.
      if (!_enabled.Value || startup == null || _panel != null || GUIManager.CustomGUIFront == null)
        return;
      var gui = GUIManager.Instance;
      // Sorted by name, ignoring case.
      var mods = Chainloader.PluginInfos.Values.Select(p => p.Metadata)
          .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
      var center = new Vector2(0.5f, 0.5f);
      var top = new Vector2(0.5f, 1f);
      var bottom = new Vector2(0.5f, 0f);
      _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center,
          Vector2.zero, Width, Height, false);
      gui.CreateText($"Installed mods ({mods.Count})", _panel.transform, top, top,
              new Vector2(0f, -45f), gui.AveriaSerifBold, size: 26, color: gui.ValheimOrange,
              addOutline: true, outlineColor: Color.black, width: 460f, height: 40f, addContentSizeFitter: false)
          .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
      // Mod rows go into the scroll view's Content object, found by path.
      var content = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
              gui.ValheimScrollbarHandleColorBlock, new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f),
              460f, 460f).transform.Find("Scroll View/Viewport/Content");
      var color = ColorUtility.ToHtmlStringRGB(gui.ValheimOrange);
      foreach (var mod in mods)
        gui.CreateText($"{mod.Name}  <color=#{color}>{mod.Version}</color>", content,
            new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, gui.AveriaSerifBold,
            size: 18, color: gui.ValheimBeige, addOutline: true, outlineColor: Color.black,
            width: 432f, height: 0f, addContentSizeFitter: false);
      var copy = gui.CreateButton("Copy", _panel.transform, bottom, bottom,
          new Vector2(-90f, 50f), 160f, 40f);
      // Copies the game version and one "name version" line per mod to the clipboard, then
      // relabels the button.
      copy.GetComponent<Button>().onClick.AddListener(() =>
      {
        GUIUtility.systemCopyBuffer = $"Valheim {Version.GetVersionString(false)}\n" +
            string.Join("\n", mods.Select(m => $"{m.Name} {m.Version}"));
        copy.GetComponentInChildren<Text>().text = "Copied";
      });
      var close = gui.CreateButton("Close", _panel.transform, bottom, bottom,
          new Vector2(90f, 50f), 160f, 40f);
      close.GetComponent<Button>().onClick.AddListener(ClosePanel);
      // Close gets focus so a gamepad can act inside the panel.
      close.GetComponent<Button>().Select();
      // The menu list stays hidden while the panel is open; ClosePanel shows it again.
      startup.m_menuList.SetActive(false);
    }

    private static void ClosePanel()
    {
      if (_panel == null)
        return;
      UnityEngine.Object.Destroy(_panel);
      _panel = null;
      var startup = FejdStartup.instance;
      if (startup != null)
        startup.m_menuList.SetActive(true);
    }

    // Closes the panel on Escape or the gamepad's B button, or once the main menu is no
    // longer active.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Update))]
    private static class CloseOnBack
    {
      private static void Postfix(FejdStartup __instance)
      {
        if (_panel == null)
          return;
        if (!__instance.m_mainMenu.activeInHierarchy || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
          ClosePanel();
      }
    }
  }
}
