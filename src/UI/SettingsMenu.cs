/*
 * Draws and runs an in-game IMGUI overlay that F4 opens and closes, plus a small legend strip for
 * the map. Update runs every frame. It opens or closes the overlay, catches a key press while a
 * key is being rebound, and keeps the modal cursor refreshed. Draw and DrawMapLegend run in the
 * GUI pass and paint only when the capture state allows it. DrawPanel lays out a fixed 690×390
 * panel, scaled and centered on screen, and sends it to one page drawer chosen by the category and
 * featureSettings fields. Each drawer paints and handles its own clicks in the same pass through
 * Hit, and writes straight into config entries.
 */
using BepInEx.Configuration;
using RepoClientTools.Core;
using RepoClientTools.Features;
using RepoClientTools.Game;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClientTools.UI;

/// <summary>
/// Holds the page selection, the scroll offsets and the rebinding flag between frames, because
/// IMGUI rebuilds the whole panel on every GUI pass.
/// </summary>
internal sealed class SettingsMenu
{
    /// <summary>
    /// The shared palette. Panel is also used as a cutout color to punch the hole in DrawGear and
    /// to fill the inside of DrawBattery.
    /// </summary>
    private static readonly Color Ink = new(.91f,.94f,.98f), Muted = new(.63f,.69f,.76f), Cyan = new(.26f,.82f,.94f), Panel = new(.075f,.09f,.12f), Surface = new(.107f,.128f,.163f), Border = new(.19f,.23f,.28f);
    /// <summary>
    /// The first four strings are stored in category as tab identifiers and also serve as the
    /// English labels. CategoryName swaps them for Japanese text.
    /// </summary>
    private const string Settings = "Settings", ItemList = "Item List", PlayerList = "Skin Copy", Credit = "CREDIT", DiscordInvite = "https://chat.northwind.example/invite";
    private readonly FeatureRegistry features;
    private readonly ConfigEntry<MenuLanguage> language;
    /// <summary>
    /// Read on each use, so a language change from DrawLanguage shows up on the next GUI pass with
    /// no rebuild.
    /// </summary>
    private bool Japanese => language.Value == MenuLanguage.Japanese;
    /// <summary>
    /// Stays null until the first DrawPanel, which sets it to the first feature category, or to
    /// Settings if the registry is empty.
    /// </summary>
    private string category;
    /// <summary>
    /// When this is non-null, the slider page for that feature replaces whatever page category
    /// names. Clicking any tab or Back clears it.
    /// </summary>
    private Feature featureSettings;
    /// <summary>
    /// Kept apart from scroll so the slider page has its own offset. It is reset each time a gear
    /// button opens a feature.
    /// </summary>
    private Vector2 settingsScroll;
    private PurchasedItems.Category itemCategory = PurchasedItems.Category.Items;
    private readonly SkinPreview skin = new();
    /// <summary>
    /// Shared by the feature, item list and player pages. It is reset on every tab change and every
    /// item sub-tab change.
    /// </summary>
    private Vector2 scroll;
    private readonly MenuPreferences preferences;
    /// <summary>
    /// While true, Update sends keyboard input only to ReadMapKey and skips F4 and Escape handling,
    /// so Escape cancels the rebind instead of closing the menu.
    /// </summary>
    private bool changingMapKey;
    private readonly ModalCursor cursor = new();
    private Font japaneseFont;
    private GUIStyle title, section, label, small, detail, centered;

    /// <summary>
    /// The language entry comes from preferences, so DrawLanguage writes to the same persisted
    /// config value that the other code reads.
    /// </summary>
    public SettingsMenu(FeatureRegistry features, MenuPreferences preferences) { this.features = features; this.preferences = preferences; language = preferences.Language; }

    public void Update()
    {
        // Keyboard.current can be null when no keyboard device exists. Each use below checks for
        // that before reading keys.
        Keyboard keyboard = Keyboard.current;
        // Rebinding takes priority over everything else. The method returns early so that the key
        // that was just pressed is not also read as F4 or Escape.
        if (changingMapKey)
        {
            ReadMapKey(keyboard);
            cursor.Refresh();
            return;
        }
        if (keyboard != null && keyboard.f4Key.wasPressedThisFrame)
        {
            // F4 toggles the menu. It opens only when the game window has focus and no text input
            // is active, so the key is ignored while the player is typing.
            if (MenuInput.Capturing) Close();
            else if (Application.isFocused && SemiFunc.NoTextInputsActive()) Open();
        }
        else if (MenuInput.Capturing && ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || InputManager.instance && SemiFunc.InputDown(InputKey.Back))) Close();
        // The cursor is refreshed on every frame the menu is open, so the game cannot take back
        // cursor lock or visibility.
        if (MenuInput.Capturing) cursor.Refresh();
    }

    /// <summary>
    /// The first key pressed this frame, in allKeys order, becomes the full-map key. F4 is skipped
    /// because it toggles the menu. Escape ends the mode with no change. With no keyboard the mode
    /// simply stays on.
    /// </summary>
    private void ReadMapKey(Keyboard keyboard)
    {
        if (keyboard == null) return;
        if (keyboard.escapeKey.wasPressedThisFrame) { changingMapKey = false; return; }
        foreach (var key in keyboard.allKeys)
            if (key.wasPressedThisFrame && key.keyCode != Key.F4)
            {
                preferences.FullMapKey.Value = key.keyCode;
                changingMapKey = false;
                break;
            }
    }

    private void Open() => cursor.Open();
    /// <summary>
    /// Also ends rebinding, so reopening the menu does not start out capturing keys.
    /// </summary>
    public void Close() { changingMapKey = false; cursor.Close(); }
    /// <summary>
    /// Tears down what this class created: the cursor state, any active skin preview, and the OS
    /// font that EnsureStyles made.
    /// </summary>
    public void Dispose()
    {
        Close();
        ResetSkin();
        if (japaneseFont) UnityEngine.Object.Destroy(japaneseFont);
    }

    /// <summary>
    /// Paints nothing unless the menu is capturing input. A depth of -100 draws this above GUI with
    /// higher depth, and the translucent fill dims the whole screen behind the panel.
    /// </summary>
    public void Draw()
    {
        if (!MenuInput.Capturing) return;
        EnsureStyles();
        int oldDepth = GUI.depth;
        GUI.depth = -100;
        Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.016f,.026f,.041f,.62f));
        // The 718×418 reference size adds a 28 px margin around the 690×390 panel. The scale is
        // capped at 1.25 before the 0.9 factor. At 1920×1080 the ratios are 2.67 and 2.58, the cap
        // gives 1.25, and ×0.9 gives 1.125. The panel is then 776.25 px wide, offset
        // (1920−776.25)/2 = 571.875 px.
        float scale = .9f * Mathf.Min(Screen.width / 718f, Screen.height / 418f, 1.25f);
        var oldMatrix = GUI.matrix;
        // After this, every rect inside DrawPanel is in unscaled panel coordinates, with the
        // origin at the panel's top-left corner.
        GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3((Screen.width - 690f * scale)/2f, (Screen.height - 390f * scale)/2f), Quaternion.identity, new Vector3(scale, scale, 1));
        // The finally block restores the matrix and depth even if a page throws, so other IMGUI
        // drawing is not left scaled or reordered.
        try { DrawPanel(690, 390); }
        finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; }
    }

    /// <summary>
    /// Shown only while the map is active, the player is in a level and alive. In the
    /// non-fullscreen call it also hides while the menu is open.
    /// </summary>
    public void DrawMapLegend(bool fullScreen = false)
    {
        if ((!fullScreen && MenuInput.Capturing) || !Map.Instance || !Map.Instance.Active || !LocalGame.InLevel || !LocalGame.IsAlive(LocalGame.Player)) return;
        bool route = IsOn<TruckRoute>(), enemies = IsOn<EnemyMapMarkers>(), valuables = IsOn<ValuableMapMarkers>(), items = IsOn<ItemMapMarkers>(), allies = IsOn<AllyMapMarkers>();
        // Items use three cells because that entry draws three legends: items, carts and orbs. For
        // example, route and items give a count of 4.
        int count = (route ? 1 : 0) + (enemies ? 1 : 0) + (valuables ? 1 : 0) + (items ? 3 : 0) + (allies ? 1 : 0);
        if (count == 0) return;
        EnsureStyles();
        // Each cell is at most 105 px and shrinks to fit the screen. At 1920 px wide with a count
        // of 4, the cell is 105 and the panel is 428 px wide.
        float cell = Mathf.Min(105f, (Screen.width - 24f) / count), width = count * cell + 8f;
        // The fullscreen legend sits near the bottom of the screen. Otherwise it sits 18 px from
        // the top.
        Rect panel = new((Screen.width - width) / 2f, fullScreen ? Screen.height - 59f : 18f, width, 27f);
        Fill(panel, Panel, 7);
        float x = panel.x + 12f;
        if (route)
        {
            // Three 3 px dots spaced 5 px apart stand in for the route line.
            for (int index = 0; index < 3; index++) Fill(new Rect(x + 5 * index, panel.y + 12f, 3f, 3f), TruckRoute.RouteColor, 1.5f);
            Text(new Rect(x + 20f, panel.y, 79f, panel.height), Japanese ? "トラック" : "Truck route", label, Ink);
            x += cell;
        }
        if (enemies) { Fill(new Rect(x + 3f, panel.y + 10f, 8f, 8f), EnemyMapMarkers.MarkerColor, 4f); Text(new Rect(x + 20f, panel.y, 79f, panel.height), Japanese ? "敵" : "Enemies", label, Ink); x += cell; }
        if (allies) { Fill(new Rect(x + 3f, panel.y + 10f, 8f, 8f), AllyMapMarkers.MarkerColor, 4f); Text(new Rect(x + 20f, panel.y, 79f, panel.height), Japanese ? "味方" : "Teammates", label, Ink); x += cell; }
        if (valuables) { Fill(new Rect(x + 3f, panel.y + 10f, 8f, 8f), ValuableMapMarkers.MarkerColor, 4f); Text(new Rect(x + 20f, panel.y, 79f, panel.height), Japanese ? "貴重品" : "Valuables", label, Ink); x += cell; }
        if (items)
        {
            DrawItemLegend(x, panel.y, cell, Color.white, Japanese ? "アイテム" : "Items"); DrawItemLegend(x + cell, panel.y, cell, ItemMapMarkers.CartColor, Japanese ? "カート" : "Carts"); DrawItemLegend(x + cell * 2, panel.y, cell, ItemMapMarkers.OrbColor, Japanese ? "オーブ" : "Orbs");
        }
    }

    private void DrawItemLegend(float x, float y, float width, Color color, string name)
    {
        Fill(new Rect(x + 3, y + 10, 8, 8), color, 4); Text(new Rect(x + 17, y, width - 19, 27), name, label, Ink);
    }

    /// <summary>
    /// A feature counts as on only when its config is enabled and the registry has not marked it
    /// faulted.
    /// </summary>
    private bool IsOn<T>() where T : Feature => features.Entries.Any(entry => entry.Feature is T && entry.Enabled.Value && !entry.Faulted);

    /// <summary>
    /// Paint order is shadow, border, then body. The close button returns right away after Close,
    /// so the rest of the panel is not drawn or clicked in that same pass.
    /// </summary>
    private void DrawPanel(float width, float height)
    {
        Fill(new Rect(0, 6, width, height), new Color(0, 0, 0, .45f), 16);
        Fill(new Rect(0, 0, width, height), Border, 16); Fill(new Rect(1, 1, width - 2, height - 2), Panel, 15);
        Fill(new Rect(25, 28, 4, 22), Cyan, 2); Text(new Rect(41, 14, 440, 50), "R.E.P.O. Client Tools", title, Ink);
        Rect close = new(width - 101, 23, 76, 32); Fill(close, Hover(close) ? Border : Surface, 7); Text(close, "F4   ×", centered, Ink);
        if (Hit(close)) { Close(); return; }
        Fill(new Rect(24, 73, width - 48, 1), Border); Fill(new Rect(190, 89, 1, height - 114), Border);
        // Feature categories appear in the order they first occur in the registry, with duplicates
        // removed.
        string[] categories = [.. features.Entries.Select(entry => entry.Feature.Category).Distinct()];
        if (category == null) category = categories.FirstOrDefault() ?? Settings;
        int index = 0;
        // Feature tabs come first, then the four fixed pages. Tabs are 41 px apart starting at y
        // 92, so the fifth tab sits at y 256.
        foreach (string item in categories.Append(ItemList).Append(PlayerList).Append(Settings).Append(Credit)) DrawTab(item, index++);
        string heading = featureSettings == null ? CategoryName(category) : Japanese ? featureSettings.JapaneseLabel : featureSettings.Label;
        // The heading is narrower on a feature's slider page to leave room for the Back button.
        Text(new Rect(211, 89, width - (featureSettings == null ? 236 : 324), 34), heading, section, Ink);
        if (featureSettings != null) DrawFeatureSettings(width, height);
        else if (category == ItemList) DrawItemList(width, height);
        else if (category == PlayerList) DrawPlayerList(width, height);
        else if (category == Settings) DrawSettings(width, height);
        else if (category == Credit) DrawCredit(width, height);
        else DrawFeatures(width, height);
    }

    /// <summary>
    /// Clicking the already selected tab does something only when a slider page is open, and then
    /// it returns to that category's list. Any switch also ends rebinding and resets scroll.
    /// </summary>
    private void DrawTab(string item, int index)
    {
        Rect rect = new(24, 92 + index * 41, 142, 36);
        bool selected = item == category;
        if (selected || Hover(rect)) Fill(rect, selected ? new Color(.13f,.22f,.27f) : Surface, 7);
        if (selected) Fill(new Rect(rect.x + 1, rect.y + 9, 3, 21), Cyan, 2);
        Text(new Rect(rect.x + 13, rect.y, rect.width - 16, rect.height), CategoryName(item), item == Credit ? detail : label, selected ? Cyan : Ink);
        if (Hit(rect) && (!selected || featureSettings != null)) { featureSettings = null; changingMapKey = false; category = item; scroll = Vector2.zero; }
    }

    private void DrawFeatures(float width, float height)
    {
        var items = features.Entries.Where(entry => entry.Feature.Category == category).ToArray();
        Rect viewport = new(211, 133, width - 235, height - 153);
        // Each row takes 62 px (53 for the row plus a 9 px gap). A row whose option line is shown
        // takes 103. For example, three features with one visible option need 227 px, which fits
        // the 237 px viewport, so no scrollbar is reserved.
        float contentHeight = items.Sum(entry => entry.Enabled.Value && entry.Feature.Option != null ? 103f : 62f);
        // 16 px is held back for the vertical scrollbar only when the content overflows.
        float viewWidth = viewport.width - (contentHeight > viewport.height ? 16 : 0);
        scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, viewWidth, contentHeight));
        float y = 0;
        for (int index = 0; index < items.Length; index++)
        {
            FeatureRegistry.Entry entry = items[index];
            Rect row = new(0, y, viewWidth - 1, 53);
            FeatureOption option = entry.Feature.Option;
            // An option line is drawn only while its feature is enabled.
            bool hasOption = entry.Enabled.Value && option != null;
            Rect toggle = new(row.xMax - 61, row.y + 15, 44, 23);
            bool hasSettings = entry.Feature.Sliders.Count > 0;
            Rect settingsButton = new(row.xMax - 105, row.y + 10, 34, 34);
            Fill(row, Hover(row) ? Border : Surface, 9);
            string name = Japanese ? entry.Feature.JapaneseLabel : entry.Feature.Label;
            string status = entry.Enabled.Value ? entry.Feature.Status(Japanese) : null;
            float nameHeight = string.IsNullOrEmpty(status) ? row.height : 30f;
            Text(new Rect(14, row.y, row.width - (hasSettings ? 120 : 88), nameHeight), name, label, Ink);
            if (!string.IsNullOrEmpty(status)) Text(new Rect(14, row.y + 25, row.width - 88, 22), status, detail, Muted);
            if (entry.Faulted) Text(new Rect(row.xMax - 116, row.y, 51, row.height), Japanese ? "エラー" : "Error", small, new Color(1, .62f, .54f));
            DrawSwitch(toggle, entry.Enabled.Value);
            // With a gear button, the click area is the row to the left of the gear plus the
            // switch, which lies right of the gear. Without one, the whole row toggles.
            if (Hit(hasSettings ? new Rect(row.x, row.y, settingsButton.x - row.x - 4, row.height) : row) || (hasSettings && Hit(toggle))) entry.Enabled.Value = !entry.Enabled.Value;
            if (hasSettings)
            {
                Fill(settingsButton, Hover(settingsButton) ? Border : Panel, 6);
                DrawGear(settingsButton);
                if (Hit(settingsButton)) { featureSettings = entry.Feature; settingsScroll = Vector2.zero; }
            }
            y += 62;
            // y has already moved past the 62 px row. The option line is placed from row.yMax, 2
            // px below the row, and adds another 41 px.
            if (!hasOption) continue;
            Rect optionRow = new(15, row.yMax + 2, row.width - 15, 37), optionToggle = new(optionRow.xMax - 55, optionRow.y + 8, 38, 21);
            Fill(optionRow, Hover(optionRow) ? Border : Surface, 6);
            Text(new Rect(optionRow.x + 13, optionRow.y, optionRow.width - 78, optionRow.height), Japanese ? option.JapaneseLabel : option.Label, label, Muted);
            DrawSwitch(optionToggle, option.Value.Value);
            if (Hit(optionRow)) option.Value.Value = !option.Value.Value;
            y += 41;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Eight 3 px teeth at 45° steps on a radius of 7 around a 13 px disk, with a Panel-colored
    /// center for the hole.
    /// </summary>
    private static void DrawGear(Rect rect)
    {
        float x = rect.center.x, y = rect.center.y;
        for (int index = 0; index < 8; index++)
        {
            float angle = index * Mathf.PI / 4;
            Fill(new Rect(x + Mathf.Cos(angle) * 7 - 1.5f, y + Mathf.Sin(angle) * 7 - 1.5f, 3, 3), Ink, 1);
        }
        Fill(new Rect(x - 6.5f, y - 6.5f, 13, 13), Ink, 6.5f);
        Fill(new Rect(x - 2.7f, y - 2.7f, 5.4f, 5.4f), Panel, 2.7f);
    }

    /// <summary>
    /// Back clears featureSettings and returns before any slider is drawn.
    /// </summary>
    private void DrawFeatureSettings(float width, float height)
    {
        Rect back = new(width - 101, 91, 76, 29);
        Fill(back, Hover(back) ? Border : Surface, 6); Text(back, Japanese ? "戻る" : "Back", centered, Ink);
        if (Hit(back)) { featureSettings = null; return; }
        Rect viewport = new(211, 131, width - 235, height - 147);
        var sliders = featureSettings.Sliders;
        // The content is 47 px per slider plus 38 px for the hint line. The scrollbar width is
        // reserved only when that exceeds the viewport.
        float viewWidth = viewport.width - (sliders.Count * 47 + 38 > viewport.height ? 16 : 0);
        settingsScroll = GUI.BeginScrollView(viewport, settingsScroll, new Rect(0, 0, viewWidth, sliders.Count * 47 + 38));
        for (int index = 0; index < sliders.Count; index++)
        {
            FeatureSlider slider = sliders[index];
            float y = 47 * index;
            Fill(new Rect(0, y, viewWidth - 1, 41), Surface, 6);
            Text(new Rect(12, y, 153, 41), Japanese ? slider.JapaneseLabel : slider.Label, label, Ink);
            float value = GUI.HorizontalSlider(new Rect(169, y + 15, viewWidth - 259, 16), slider.Value.Value, slider.Min, slider.Max);
            // A value is written only when the slider moved, and it is snapped to 0.05 steps. For
            // example, 0.437 becomes 8.74, rounds to 9, and is stored as 0.45.
            if (!Mathf.Approximately(value, slider.Value.Value)) slider.Value.Value = Mathf.Round(value * 20) / 20;
            Text(new Rect(viewWidth - 78, y, 70, 41), slider.FormatValue(), centered, Cyan);
        }
        string hint = Japanese ? featureSettings.JapaneseSettingsHint : featureSettings.SettingsHint;
        // The hint sits right below the last slider row.
        if (!string.IsNullOrEmpty(hint)) Text(new Rect(2, 47 * sliders.Count, viewWidth - 4, 30), hint, small, Muted);
        GUI.EndScrollView();
    }

    private void DrawItemList(float width, float height)
    {
        string[] tabs = Japanese ? ["武器", "アイテム", "アップグレード"] : ["Weapons", "Items", "Upgrades"];
        float tabWidth = (width - 235) / tabs.Length;
        for (int index = 0; index < tabs.Length; index++)
        {
            Rect rect = new(211 + index * tabWidth, 129, tabWidth - 5, 30);
            // The tab index is cast directly to PurchasedItems.Category, so the label order must
            // match that enum's order.
            PurchasedItems.Category value = (PurchasedItems.Category)index;
            bool selected = itemCategory == value;
            Fill(rect, selected ? Border : Surface, 6); Text(rect, tabs[index], centered, selected ? Cyan : Ink);
            if (Hit(rect) && !selected) { itemCategory = value; scroll = Vector2.zero; }
        }
        // Groups entries by Key, using the first entry's name and the total quantity. Each group
        // is split again by owner, status, detail and battery. For example, three units where two
        // share a state give a ×3 heading with lines ×2 and ×1.
        var counts = PurchasedItems.Read(Japanese).Where(item => PurchasedItems.CategoryOf(item.Key) == itemCategory).GroupBy(item => item.Key)
            .Select(group => (name: group.First().Name, count: group.Sum(item => item.Quantity), states: group.GroupBy(item => (owner: item.Owner, status: item.Status, detail: item.Detail, bars: item.BatteryBars, filled: item.BatteryFilled)).Select(state => (state.Key, count: state.Sum(item => item.Quantity))).ToArray())).ToArray();
        Rect viewport = new(211, 168, width - 235, height - 188);
        if (counts.Length == 0) { Text(viewport, Japanese ? "購入済みアイテムなし" : "No purchased items", detail, Muted); return; }
        // Each item block is 30 px plus 22 px per distinct state. The fill is drawn 5 px shorter
        // to leave a gap between blocks.
        float contentHeight = counts.Sum(item => 30f + item.states.Length * 22);
        float viewWidth = viewport.width - (contentHeight > viewport.height ? 16 : 0);
        scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, viewWidth, contentHeight));
        float y = 0;
        foreach (var item in counts)
        {
            float rowHeight = 30f + item.states.Length * 22;
            Fill(new Rect(0, y, viewWidth - 1, rowHeight - 5), Surface, 7);
            string name = item.count > 1 ? $"{item.name} ×{item.count}" : item.name;
            Text(new Rect(12, y + 2, viewWidth - 24, 22), name, label, Ink);
            float stateY = y + 23;
            foreach (var state in item.states)
            {
                string value = string.IsNullOrEmpty(state.Key.owner) ? state.Key.status : state.Key.status + " · " + state.Key.owner;
                // The per-state count prefix is added only when an item has more than one state.
                if (item.states.Length > 1) value = $"×{state.count}  {value}";
                Text(new Rect(12, stateY, viewWidth - 111, 20), value, detail, Muted);
                // A battery gauge replaces the detail text when the state reports any bars.
                if (state.Key.bars > 0) DrawBattery(new Rect(viewWidth - 94, stateY + 1, 78, 17), state.Key.bars, state.Key.filled);
                else Text(new Rect(viewWidth - 97, stateY, 87, 20), state.Key.detail ?? "", small, Cyan);
                stateY += 22;
            }
            y += rowHeight;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Copy and restore are only queued from the GUI pass through QueueCopy and QueueRestore.
    /// UpdateSkin and ResetSkin forward to the preview object.
    /// </summary>
    public void UpdateSkin() => skin.Update();
    public void ResetSkin() => skin.Reset();

    private void DrawPlayerList(float width, float height)
    {
        PlayerAvatar local = LocalGame.Player;
        Rect viewport = new(211, 133, width - 235, height - 178);
        // Lists every valid avatar except the local one. The list is empty when there is no local
        // player or no GameDirector.
        PlayerAvatar[] players = local && GameDirector.instance ? [.. SemiFunc.PlayerGetList().Where(player => player && player != local)] : [];
        if (skin.Active)
        {
            Rect restore = new(width - 157, 93, 133, 28);
            Fill(restore, Hover(restore) ? Border : Surface, 6);
            Text(restore, Japanese ? "元のスキンに戻す" : "Restore skin", centered, Cyan);
            if (Hit(restore)) skin.QueueRestore();
        }

        string result = skin.Result;
        if (result != null)
            Text(new Rect(211, height - 39, width - 235, 20), result == "copied" ? Japanese ? "所持しているコスメに着替えました" : "Owned cosmetics equipped" : Japanese ? "スキンを読み込めませんでした" : "Could not load skin", detail, Cyan);
        if (players.Length == 0) { Text(viewport, Japanese ? "同じマップに他のプレイヤーはいません" : "No other players on this map", detail, Muted); return; }
        float viewWidth = viewport.width - (players.Length * 47 > viewport.height ? 16 : 0);
        scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, viewWidth, players.Length * 47));
        for (int index = 0; index < players.Length; index++)
        {
            PlayerAvatar player = players[index];
            float y = index * 47;
            Fill(new Rect(0, y, viewWidth, 42), Surface, 6);
            Text(new Rect(12, y, viewWidth - 154, 42), LocalGame.Name(player) ?? "", label, Ink);
            Rect button = new(viewWidth - 131, y + 6, 123, 30);
            // When CanCopy is false the button still draws, but it is muted and a click does
            // nothing.
            bool copyable = SkinPreview.CanCopy(local, player);
            Fill(button, copyable && Hover(button) ? Border : Panel, 6);
            Text(button, copyable ? Japanese ? "スキンをマネする" : "Copy skin" : Japanese ? "共通コスメなし" : "No shared cosmetics", centered, copyable ? Cyan : Muted);
            if (copyable && Hit(button)) skin.QueueCopy(local, player);
        }
        GUI.EndScrollView();
    }

    private static void DrawBattery(Rect rect, int count, int filled)
    {
        // The battery counts as low when at most half the bars are filled. For example, 2 of 4 is
        // low and shows red and orange. 3 of 4 shows white.
        bool low = filled * 2 <= count;
        Color outline = low ? new Color(1, .25f, .18f) : new Color(.94f,.96f,1f), charge = low ? new Color(1, .53f, .19f) : outline;
        Fill(new Rect(rect.xMax, rect.y + 5, 3, 7), outline); Fill(rect, outline, 2); Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), Panel);
        // The cells split the inner width evenly. With 4 bars in a 78 px gauge, each cell is
        // (78−8)/4 = 17.5 px, with a 2 px gap.
        float cellWidth = (rect.width - 8) / count;
        for (int index = 0; index < count; index++) Fill(new Rect(rect.x + 4 + index * cellWidth, rect.y + 4, cellWidth - 2, rect.height - 8), index < filled ? charge : Border, 1);
    }

    private void DrawCredit(float width, float height)
    {
        Rect card = new(211, 137, width - 236, 119);
        Fill(card, Surface, 9);
        Text(new Rect(card.x + 15, card.y + 7, card.width - 30, 27), Japanese ? "公式サポートDiscordサーバー" : "Official Support Discord Server", label, Ink);
        Text(new Rect(card.x + 15, card.y + 35, card.width - 30, 24), Japanese ? "開発者Discord : @northwind_dev" : "Developer Discord : @northwind_dev", detail, Muted);
        Rect invite = new(card.x + 15, card.y + 68, card.width - 30, 35);
        Fill(invite, Hover(invite) ? Border : new Color(.13f,.25f,.30f), 7);
        Text(invite, Japanese ? "Discord サーバーに参加する" : "Join the Discord server", centered, Cyan);
        // Clicking the invite opens the constant URL through Application.OpenURL.
        if (Hit(invite)) Application.OpenURL(DiscordInvite);
        Text(new Rect(211, 266, width - 236, 26), "© Northwind Studio. All rights reserved.", centered, Muted);
        Text(new Rect(card.x, height - 30, card.width, 22), "northwind.example", centered, Ink);
    }

    private void DrawSettings(float width, float height)
    {
        string version = Japanese ? $"バージョン {Plugin.Version}" : $"Version {Plugin.Version}";
        Text(new Rect(211, height - 43, width - 235, 23), version, detail, Muted);
        Rect card = new(211, 133, width - 236, 64);
        Fill(card, Surface, 9); Text(new Rect(card.x + 14, card.y, 170, card.height), Japanese ? "表示言語" : "Menu language", label, Ink);
        DrawLanguage(new Rect(card.xMax - 200, card.y + 14, 90, 36), "English", MenuLanguage.English);
        DrawLanguage(new Rect(card.xMax - 102, card.y + 14, 88, 36), "日本語", MenuLanguage.Japanese);
        Rect mapSettings = new(card.x, card.yMax + 10, card.width, 64);
        Fill(mapSettings, Surface, 9);
        Text(new Rect(mapSettings.x + 14, mapSettings.y, 210, mapSettings.height), Japanese ? "全画面マップのキー" : "Full map shortcut", label, Ink);
        // The reset button is anchored to the card's right edge, and the key button sits 8 px to
        // its left.
        Rect mapReset = new(mapSettings.xMax - 82, mapSettings.y + 14, 68, 36), mapKey = new(mapReset.x - 161, mapReset.y, 153, 36);
        Fill(mapKey, changingMapKey ? new Color(.13f,.25f,.30f) : Hover(mapKey) ? Border : Panel, 7);
        Fill(mapReset, Hover(mapReset) ? Border : Panel, 7);
        // The key is shown by its Key enum name unless rebinding is in progress.
        string value = preferences.FullMapKey.Value.ToString();
        if (changingMapKey) value = Japanese ? "キーを押す · Escで取消" : "Press a key · Esc cancels";
        Text(mapKey, value, centered, changingMapKey ? Cyan : Ink);
        Text(mapReset, Japanese ? "初期値" : "Reset", centered, Ink);
        // A click only arms or disarms rebinding. The key itself is read by ReadMapKey in Update.
        if (Hit(mapKey)) changingMapKey = !changingMapKey;
        // Reset restores Key.M and drops any rebinding in progress.
        if (Hit(mapReset)) { preferences.FullMapKey.Value = Key.M; changingMapKey = false; }
    }

    private void DrawLanguage(Rect rect, string text, MenuLanguage value)
    {
        bool selected = value == language.Value;
        Fill(rect, selected ? new Color(.13f,.25f,.30f) : Hover(rect) ? Border : Panel, 7); Text(rect, text, centered, selected ? Cyan : Ink);
        // The choice is written to config right away. Labels switch on the next pass because
        // Japanese reads it live.
        if (Hit(rect)) language.Value = value;
    }

    private static void DrawSwitch(Rect rect, bool enabled)
    {
        // A pill-shaped track with a 15 px knob, 4 px inset from the right edge when on and from
        // the left when off.
        Fill(rect, enabled ? Cyan : new Color(.32f,.37f,.44f), rect.height / 2); Fill(new Rect(enabled ? rect.xMax - 19 : rect.x + 4, rect.y + 4, 15, 15), enabled ? Color.white : new Color(.91f,.94f,.97f), 7.5f);
    }

    /// <summary>
    /// Returns English names unchanged. In Japanese it maps the fixed pages and the Utility and Map
    /// categories, and any other category passes through untranslated.
    /// </summary>
    private string CategoryName(string item) => !Japanese ? item : item switch
    {
        "Utility" => "便利系",
        "Map" => "マップ系",
        Settings => "設定",
        Credit => "クレジット",
        ItemList => "アイテム一覧",
        PlayerList => "スキン変身",
        _ => item
    };
    private void EnsureStyles()
    {
        // title serves as the "already built" marker. It returns early because GUI.skin can only
        // be read during a GUI pass, so styles are made on the first draw.
        if (title != null) return;
        // Asks the OS for the first font it has from this list. The font is destroyed in Dispose.
        japaneseFont = Font.CreateDynamicFontFromOSFont(["Yu Gothic UI", "Meiryo", "MS Gothic", "Arial"], 16);
        title = MakeStyle(24, FontStyle.Bold, TextAnchor.MiddleLeft); section = MakeStyle(20, FontStyle.Bold, TextAnchor.MiddleLeft); label = MakeStyle(15, FontStyle.Normal, TextAnchor.MiddleLeft); small = MakeStyle(12, FontStyle.Normal, TextAnchor.MiddleCenter); detail = MakeStyle(12, FontStyle.Normal, TextAnchor.MiddleLeft); centered = MakeStyle(14, FontStyle.Bold, TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Copies the skin's label style, and falls back to the skin font when no OS font was created.
    /// Padding is removed and rich text is off, so rects and strings show exactly as laid out.
    /// </summary>
    private GUIStyle MakeStyle(int size, FontStyle weight, TextAnchor alignment) => new(GUI.skin.label) { font = japaneseFont ? japaneseFont : GUI.skin.font, fontSize = size, fontStyle = weight, alignment = alignment, padding = new(), richText = false, clipping = TextClipping.Clip };
    private static bool Hover(Rect rect) => rect.Contains(Event.current.mousePosition);
    /// <summary>
    /// An invisible button. It returns true on the pass where a click on this rect completes, which
    /// lets each drawer paint and react in the same call.
    /// </summary>
    private static bool Hit(Rect rect) => GUI.Button(rect, GUIContent.none, GUIStyle.none);
    /// <summary>
    /// Tints the built-in white texture. Rounded corners come from the border radius argument of
    /// DrawTexture.
    /// </summary>
    private static void Fill(Rect rect, Color color, float radius = 0) => GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);

    private static void Text(Rect rect, string value, GUIStyle style, Color color)
    {
        // This changes the shared style object, so every call must pass its own color or it will
        // inherit the previous one.
        style.normal.textColor = color; GUI.Label(rect, value, style);
    }
}
