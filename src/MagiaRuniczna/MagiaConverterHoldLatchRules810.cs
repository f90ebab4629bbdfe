/*
 * Models how a held mouse button keeps the converter charging. MouseHold_NEW latches a hold that
 * began on the button for as long as the mouse stays down, while MouseHold_OLD drops it as soon as
 * the pointer leaves. SimulateBankWhileDrift replays a press whose pointer leaves after the first
 * frame, banking progress through MagiaConverterFlowRules on each held frame. SelfTest requires
 * the old rule to lose that charge and the new one to keep it.
 */
namespace MagiaRuniczna;


/// <summary>
/// The pointer can drift off the button while the mouse is still held.
/// Mouse hold must not cancel on that alone. OLD required the pointer on the button every
/// frame → ~0 charge. NEW accepts an existing hold while the mouse stays down → ~bank.
/// </summary>
internal static class MagiaConverterHoldLatchRules810 {
    /// <summary>
    /// alreadyHolding is discarded, so the pointer has to be on the button every frame.
    /// </summary>
    internal static bool MouseHold_OLD(bool mouseDown, bool onButton, bool alreadyHolding) {
        _ = alreadyHolding;
        return mouseDown && onButton;
    }

    /// <summary>
    /// A hold can begin only on the button; once begun, only releasing the mouse ends it.
    /// </summary>
    internal static bool MouseHold_NEW(bool mouseDown, bool onButton, bool alreadyHolding) {
        return mouseDown && (onButton || alreadyHolding);
    }

    internal static bool HoldWant(bool mouseHold, bool useHold) {
        return MagiaConverterHoldChargeRules.HoldActive(mouseHold, useKeyHeld: useHold);
    }

    internal static int SimulateBankWhileDrift(bool useNew, float freeYps, float seconds, float fps) {
        float bank = 0f;
        int prog = 0;
        // dt falls back to 1/60 s when fps is 1 or less, but the frame count still uses the given
        // fps, rounded and at least 1; for example 2 s at 60 fps gives 120 frames of 1/60 s.
        float dt = 1f / (fps > 1f ? fps : 60f);
        int frames = (int)(seconds * fps + 0.5f);
        if (frames < 1) {
            frames = 1;
        }
        bool holding = false;
        for (int f = 0; f < frames; f++) {
            // The pointer is over the button only on frame 0 while the mouse stays down
            // throughout, which is the drift case.
            bool onBtn = f == 0;
            bool press = true;
            bool hold = HoldWant(
                useNew
                    ? MouseHold_NEW(mouseDown: press, onBtn, holding)
                    : MouseHold_OLD(mouseDown: press, onBtn, holding), useHold: false);
            // holding follows hold every frame; with the old rule it turns off on frame 1, so only
            // frame 0 banks.
            if (hold && !holding) {
                holding = true;
            } else if (!hold && holding) {
                holding = false;
            }
            if (!holding) {
                continue;
            }
            // bank is passed by reference, so its value carries across frames, and prog grows by
            // whatever BankUnits returns.
            float ask = MagiaConverterFlowRules.Ask(freeYps, dt, prog, 1000);
            prog += MagiaConverterFlowRules.BankUnits(ref bank, ask);
        }
        return prog;
    }

    internal static bool SelfTest(out string detail) {
        detail = "";
        if (MouseHold_OLD(mouseDown: true, onButton: false, alreadyHolding: true)) {
            detail = "FAIL-old harness: drift must be false";
            return false;
        }
        if (!MouseHold_NEW(mouseDown: true, onButton: false, alreadyHolding: true)) {
            detail = "PASS-new drift keeps hold";
            return false;
        }
        if (MouseHold_NEW(mouseDown: true, onButton: false, alreadyHolding: false)) {
            detail = "start requires onButton";
            return false;
        }
        if (!MouseHold_NEW(mouseDown: true, onButton: true, alreadyHolding: false)) {
            detail = "start on button";
            return false;
        }
        if (MouseHold_NEW(mouseDown: false, onButton: true, alreadyHolding: true)) {
            detail = "release";
            return false;
        }
        if (!HoldWant(true, false) || !HoldWant(false, true) || HoldWant(false, false)) {
            detail = "HoldWant";
            return false;
        }
        // 7.5 units/s for 2 s ideally banks 15; the new rule must reach at least 14, and the old
        // one must stay below 14.
        const float fr = 7.5f;
        const float sec = 2f;
        const float fps = 60f;
        int collected = SimulateBankWhileDrift(useNew: false, fr, sec, fps);
        int good = SimulateBankWhileDrift(useNew: true, fr, sec, fps);
        if (collected >= 14) {
            detail = "FAIL-old drift must not bank ~15 got " + collected;
            return false;
        }
        if (good < 14) {
            detail = "PASS-new bank 7.5*2s expect>=14 got " + good;
            return false;
        }
        detail = "ok811 hold-latch FAIL-old bank=" + collected + " PASS-new bank=" + good;
        return true;
    }
}
