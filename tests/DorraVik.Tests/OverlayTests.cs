/*
 * Checks the desktop overlay panel against the running host: where it is presented, when scenes
 * and F6 hide it, drawing inside the game, and the bridge's refusal of frames from other
 * generations. Pure checks of OverlayGeometry, OverlayMotion and RatingDeltaEffect need no host.
 * Frame reads what Win32Host last presented for the active overlay window. Tests that turn
 * IncludeInGameScreenshots on turn it off again in finally, because the saved theme is shared by
 * later tests.
 */
using System.Text.Json;
using StandIn;
using UnityEngine;
using Xunit;

namespace DorraVik.Tests;

public class OverlayTests
{
    private static PresentedFrame Frame() => Win32Host.Frame(DesktopOverlay.Active!.Window);

    [Fact]
    public void PanelIsPresentedAtItsAnchorHiddenInPlayAndToggledByF6()
    {
        Host.Start();
        Host.Game.Scene("select");
        var (width, height) = AppearanceRenderer.OverlayDimensions(AppearanceStore.Current);
        var canvas = AppearanceStore.Current.State.Canvas["overlay"];
        // Locate gives the panel's place inside the game screen, and the presented frame adds the
        // client area's origin to it.
        var (x, y) = OverlayGeometry.Locate(canvas.Anchor, width, height, Screen.width, Screen.height, canvas.ScreenX, canvas.ScreenY);
        // The stand-in game window's client area starts at 100,100 on the screen.
        Host.Until(() => Frame() is { Visible: true, Alpha: 255 } frame && frame.X == 100 + x && frame.Y == 100 + y);
        var presented = Frame();
        Assert.Equal((width, height), (presented.Width, presented.Height));
        // The presented pixels must be the overlay's own surface, byte for byte.
        Assert.Equal(DesktopOverlay.Active!.CopySurface(), presented.Pixels);
        // Pixels take four bytes with alpha at index 3, so at least one fully opaque pixel proves
        // the panel is not blank.
        Assert.Contains(presented.Pixels.Where((_, i) => i % 4 == 3), alpha => alpha == 255);

        Host.Game.Scene("play");
        Host.Until(() => !Frame().Visible);
        Host.Game.Scene("select");
        Host.Until(() => Frame().Visible);

        // 0x75 is the Win32 virtual-key code for F6, and Press holds it for two frames.
        Host.Press(0x75);
        Assert.True(Plugin.OverlayManuallyHidden);
        // The hidden frame is also moved above the client area's top edge at y 100, unlike the
        // scene-based hide checked only by visibility.
        Host.Until(() => !Frame().Visible && Frame().Y < 100);
        Host.Press(0x75);
        Host.Until(() => Frame() is { Visible: true } frame && frame.Y == 100 + y);
    }

    [Fact]
    public void InGameSettingDrawsTheFramesInsideTheGame()
    {
        Host.Start();
        Host.Game.Scene("select");
        Host.Theme(theme => theme.State.Canvas["overlay"].IncludeInGameScreenshots = true);
        try
        {
            // The test waits until the game GUI drew a texture on the previous frame while the
            // desktop frame is fully transparent, so only the in-game copy shows.
            Host.Until(() => GUIStyle.LastDraw is { Texture: not null } draw && draw.Frame == PlayerLoop.FrameCount - 1 && Frame().Alpha == 0);
            var texture = GUIStyle.LastDraw!.Value.Texture!;
            var surface = DesktopOverlay.Active!.SurfaceSize;
            // The in-game texture must have the overlay surface's size.
            Assert.Equal(surface, (texture.width, texture.height));
            Assert.Contains(texture.Data.Where((_, i) => i % 4 == 3), alpha => alpha == 255);
        }
        finally { Host.Theme(theme => theme.State.Canvas["overlay"].IncludeInGameScreenshots = false); }
        // The test waits for the desktop frame to be opaque again so that later tests start from
        // the normal state.
        Host.Until(() => Frame().Alpha == 255);
    }

    [Fact]
    public void GeometryAnchorsAndClamps()
    {
        // Top-center on 1280 by 720 gives x = (1280 - 420) / 2 = 430, with the y offset 24 used as
        // given.
        Assert.Equal((430, 24), OverlayGeometry.Locate("top-center", 420, 88, 1280, 720, 0, 24));
        // A negative y offset is clamped to the top edge at 0.
        Assert.Equal((10, 0), OverlayGeometry.Locate("top-left", 420, 88, 1280, 720, 10, -50));
        // Right and bottom anchors count offsets inward: x = 1280 - 420 - 10 = 850 and y = 720 -
        // 88 - 20 = 612.
        Assert.Equal((850, 612), OverlayGeometry.Locate("bottom-right", 420, 88, 1280, 720, 10, 20));
        Assert.Equal((430, 316), OverlayGeometry.Locate("middle-center", 420, 88, 1280, 720, 0, 0));
        // Offsets past the screen are clamped to 1280 - 420 = 860 and 720 - 88 = 632.
        Assert.Equal((860, 632), OverlayGeometry.Locate("top-left", 420, 88, 1280, 720, 5000, 5000));
        // A cursor inside the panel's box from 430,24 to 850,112 dims it to 0.2, while x 429, one
        // pixel left, keeps full opacity.
        Assert.Equal(0.2, OverlayGeometry.CursorOpacity(500, 50, 430, 24, 420, 88));
        Assert.Equal(1, OverlayGeometry.CursorOpacity(429, 50, 430, 24, 420, 88));
    }

    [Fact]
    public void MotionEasesTowardTargetAndSnaps()
    {
        var motion = new OverlayMotion();
        // The first call returns its target 10 even with no elapsed time.
        Assert.Equal(10, motion.MoveTo(10, 0, 0.1));
        // After 0.1 elapsed with 0.1 as the last argument, the value has decayed by e^-1 toward 0.
        Assert.Equal(10 * Math.Exp(-1), motion.MoveTo(0, 0.1, 0.1), 9);
        // After a long time, the value lands exactly on the target rather than only near it.
        Assert.Equal(0, motion.MoveTo(0, 10, 0.1));
        Assert.Equal(5, motion.Snap(5, 10));
        Assert.Equal(5, motion.MoveTo(5, 11, 0.1));
    }

    [Fact]
    public void DeltaTextAndPhases()
    {
        // Each value is rounded to three decimals before subtracting: 12.346 - 12.344 gives
        // +0.002, though the raw difference is 0.0012.
        Assert.Equal("+0.002", RatingDeltaEffect.FormatChange(12.3444, 12.3456));
        // A decrease is written with the Unicode minus sign rather than a hyphen.
        Assert.Equal("−0.100", RatingDeltaEffect.FormatChange(12.4, 12.3));
        Assert.Equal("", RatingDeltaEffect.FormatChange(12, 12));
        Assert.Equal(new RatingDeltaPhase(0, 6).Key, RatingDeltaEffect.Phase(0).Key);
        Assert.Equal(new RatingDeltaPhase(1, 0).Key, RatingDeltaEffect.Phase(RatingDeltaEffect.IntroDuration).Key);
        Assert.Equal(new RatingDeltaPhase(0, 0).Key, RatingDeltaEffect.Phase(RatingDeltaEffect.IntroDuration + 1.2).Key);
    }

    [Fact]
    public void PresentationStateFollowsScreensAndIgnoresResultFlicker()
    {
        Host.Start();
        try
        {
            // With only the first flag set the state is gameplay, and the overlay is hidden.
            PresentationState.Observe(true, false, false);
            Assert.True(PresentationState.Gameplay && !PresentationState.ShowOverlay);
            PresentationState.Observe(true, true, false);
            Assert.True(PresentationState.AtResults && PresentationState.ShowOverlay && !PresentationState.Gameplay);
            Plugin.SetRatingDelta(10, 10.5);
            // Leaving results to nothing right away is flicker: results and the delta stay.
            PresentationState.Observe(false, false, false);
            Assert.True(PresentationState.AtResults && Plugin.HasRatingDelta);
            // With the third flag set, results end, the delta is dropped and the overlay shows
            // again.
            PresentationState.Observe(false, false, true);
            Assert.False(PresentationState.AtResults || Plugin.HasRatingDelta);
            Assert.True(PresentationState.ShowOverlay);
        }
        finally { Host.Game.Scene("select"); Host.Until(() => !PresentationState.Gameplay && PresentationState.ShowOverlay); }
    }

    [Fact]
    public void BridgeDropsFramesOfOtherGenerations()
    {
        Host.Start();
        Host.Theme(theme => theme.State.Canvas["overlay"].IncludeInGameScreenshots = true);
        try
        {
            // The panel's own frame of this generation is shown first, so none arrives mid-test.
            Host.Until(() => GameOverlayBridge.WantsFrame && DesktopOverlay.Active!.PaintedGeneration == AppearanceStore.Generation
                && GUIStyle.LastDraw?.Frame == PlayerLoop.FrameCount - 1);
            // The bitmap is 4 by 4 pixels at four bytes each, giving a stride of 16, and it is
            // pinned so its address stays valid while the bridge reads it.
            var pixels = new byte[4 * 4 * 4];
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var generation = AppearanceStore.Generation;
                GameOverlayBridge.Reset();
                // A frame one generation older than the store's current generation is refused.
                GameOverlayBridge.PublishBitmap(handle.AddrOfPinnedObject(), 16, 4, 4, generation - 1);
                Assert.Null(GameOverlayBridge.TakeFrame());
                GameOverlayBridge.PublishBitmap(handle.AddrOfPinnedObject(), 16, 4, 4, generation);
                // A frame of the current generation is taken, and it is disposed at once.
                using (var frame = GameOverlayBridge.TakeFrame()) Assert.Equal(generation, frame!.Generation);
                // Once a generation is shown, an older intermediate frame is refused too.
                GameOverlayBridge.PublishBitmap(handle.AddrOfPinnedObject(), 16, 4, 4, generation - 1, true);
                Assert.Null(GameOverlayBridge.TakeFrame());
            }
            finally { handle.Free(); }
        }
        finally { Host.Theme(theme => theme.State.Canvas["overlay"].IncludeInGameScreenshots = false); }
    }
}
