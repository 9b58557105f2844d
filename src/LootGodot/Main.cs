/*
 * Builds and dismisses a modal about dialog over the game board. ShowAbout builds a full-screen
 * overlay with a dim backdrop and a fixed 900×740 panel of centred text and link buttons. Each
 * link opens its address through the operating system. It then chains the buttons into a looping
 * focus cycle with cancel-to-close and focuses Close. DismissAbout frees the overlay and, as it
 * leaves the tree, returns focus to the opening button or to whatever held focus before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using loot.Models;

namespace LootGodot;

public partial class Main : Control
{
    private Control? _aboutOverlay;
    private bool _betaBlocked;
    private Control? _modernHeader;
    private PhaseTrack _phaseTrack = null!;
    private GamePhase? _phaseDialogLayout;
    private Control? _buildingBrowser;
    private string? _browserBuilding;
    private int _browserScroll;
    private bool _browserReadyOnly;

    private void ShowAbout(Button opener)
    {
        // Refuses while busy or while any of four overlays is open, so dialogs never stack; a
        // second call while this dialog is open is also a no-op.
        if (_busy || _aboutOverlay is not null || _settingsOverlay is not null ||
            _statisticsView is not null || _helpOverlay is not null)
        {
            return;
        }
        // Captured before the dialog takes focus so DismissAbout can restore it.
        var previousFocus = GetViewport().GuiGetFocusOwner();
        // ZIndex 700 draws the dialog above the animation layer's 200.
        var overlay = _aboutOverlay = new Control { Name = "AboutDialog", ZIndex = 700 };
        AddChild(overlay);
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The backdrop is the overlay's first child, which is why GetChild(0) finds it for
        // anchoring. A ColorRect stops mouse input by default, so clicks do not reach the board.
        overlay.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.65f)
        });
        ((Control)overlay.GetChild(0)!).SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect);

        var panel = new Control { Name = "Panel" };
        overlay.AddChild(panel);
        // Centring offsets: on a 1920×1080 window, (1920 − 900) / 2 = 510 and (1080 − 740) / 2 =
        // 170.
        Place(panel, (Size.X - 900) / 2, (Size.Y - 740) / 2, 900, 740);
        AddDialogFrame(panel, 900, 740);
        var title = new Label
        {
            Text = "ABOUT LOOT EMPIRE",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.AddThemeFontOverride("font",
            GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        title.AddThemeFontSizeOverride("font_size", 43);
        panel.AddChild(title);
        Place(title, 100, 14, 700, 70);

        var focusControls = new List<Control>();

        // Text rows share one fixed column, x 106 and width 688, and ClipText cuts off overflow
        // instead of widening the label.
        void AboutText(string text, float y, float height, int size)
        {
            var label = new Label
            {
                Text = text,
                ClipText = true,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            label.AddThemeFontSizeOverride("font_size", size);
            panel.AddChild(label);
            Place(label, 106, y, 688, height);
        }

        // Captions longer than 34 characters drop to font size 20. Each link joins focusControls
        // in creation order, which fixes the keyboard order.
        void AboutLink(string name, string text, string url, float y)
        {
            var link = new Button { Name = name, Text = text };
            panel.AddChild(link);
            Place(link, 130, y, 640, 62);
            link.AddThemeFontSizeOverride("font_size", text.Length > 34 ? 20 : 22);
            link.Pressed += () => OS.ShellOpen(url);
            focusControls.Add(link);
            link.AddThemeStyleboxOverride(
                "focus", StatisticsOverview.StatisticsButtonFocus());
        }

        AboutText(
            "Created by PRIBEDOR as a hobby project, made for the joy of " +
                "building and playing games.",
            116, 88, 24);
        AboutLink("Website", "Visit PRIBEDOR · pribedor.example", "https://pribedor.example", 216);
        AboutText(
            "Ideas, bug reports or a hello? We'd love to hear from you.",
            274, 68, 22);
        AboutLink(
            "Feedback", "Send feedback / Contact us ↗",
            "https://pribedor.example/contact?topic=lootempire", 342);
        AboutText("MORE GAMES BY PRIBEDOR", 420, 40, 27);
        AboutText(
            "Enjoying Loot Empire? Discover our other games:", 466, 38, 22);
        AboutLink("Slicer", "Slicer ↗", "https://pribedor.example/slicer", 504);
        AboutLink(
            "CyberspaceHacker", "Cyberspace Hacker ↗",
            "https://cyberspacehacker.example", 548);
        // Falls back to "unknown" when the project has no version setting.
        var version = (string)ProjectSettings.GetSetting(
            "application/config/version", "unknown");
        AboutText(
            $"Version {version} · Please include this when reporting a bug.",
            596, 32, 19);

        // Close is added last, so it ends the focus cycle and its Next wraps to the first link.
        var close = new Button { Name = "Close", Text = "Close" };
        panel.AddChild(close);
        Place(close, 340, 634, 220, 58);
        close.Pressed += DismissAbout;
        focusControls.Add(close);
        close.AddThemeStyleboxOverride(
            "focus", StatisticsOverview.StatisticsButtonFocus());
        // Wrap-around with modulo: with four links plus Close (5 controls), control 0's previous
        // is (0 + 5 − 1) % 5 = 4 and control 4's next is 0. Every control also closes the dialog
        // on ui_cancel.
        for (var i = 0; i < focusControls.Count; i++)
        {
            focusControls[i].FocusPrevious = focusControls[i].GetPathTo(
                focusControls[(i + focusControls.Count - 1) % focusControls.Count],
                false);
            focusControls[i].FocusNext = focusControls[i].GetPathTo(
                focusControls[(i + 1) % focusControls.Count], false);
            focusControls[i].GuiInput += @event =>
            {
                if (@event.IsActionPressed("ui_cancel"))
                {
                    DismissAbout();
                    AcceptEvent();
                }
            };
        }
        // Keyboard focus starts on Close so cancel or accept works at once.
        close.GrabFocus();

        void DismissAbout()
        {
            // The identity check turns repeated calls into no-ops, for example cancel and Close in
            // the same frame, and stops a stale closure from dismissing a newer dialog.
            if (_aboutOverlay != overlay)
            {
                return;
            }
            _aboutOverlay = null;
            // Focus is restored only when the overlay actually leaves the tree after QueueFree, so
            // it never lands on a control inside the closing dialog.
            overlay.TreeExiting += () =>
            {
                if (GodotObject.IsInstanceValid(opener))
                {
                    opener.GrabFocus();
                }
                // Falls back to the earlier focus owner only if the opener did not take focus and
                // that control is still valid, visible and focusable.
                if (GetViewport().GuiGetFocusOwner() != opener &&
                    previousFocus is Control previous &&
                    GodotObject.IsInstanceValid(previous) &&
                    previous.IsVisibleInTree() &&
                    previous.FocusMode != FocusModeEnum.None)
                {
                    previous.GrabFocus();
                }
            };
            overlay.QueueFree();
        }
    }
}
