/*
 * Runs a timed hold-to-read on the player's own object. Begin attaches or reuses the component,
 * Init records where the read started, and each Update passes elapsed time, release time,
 * horizontal drift, damage taken and whether the item is still owned to ScrollHoldRules.Verdict.
 * On Done the scroll is used through MagiaOdynScrolls.Use and one item is removed only if that
 * succeeded; other verdicts cancel without using it. The component stays attached between reads,
 * and its enabled flag is what marks a read as running.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna {
    // Czytanie Zwoju Odyna przez przytrzymanie: pasek postępu; puszczenie przycisku, ruch albo cios
    // przerywa bez zużycia. Przytrzymanie 0 = dawne użycie jednym kliknięciem.
    internal sealed class MagiaScrollRead : MonoBehaviour {
        /// <summary>
        /// Bound range 0–10 seconds, default 5.
        /// </summary>
        internal static ConfigEntry<float> HoldCfg;

        // Liczniki przebiegów czytania.
        internal static int Started, Finished, Cancelled;

        internal static void Bind(ConfigFile cfg) {
            HoldCfg = cfg.Bind("16 - Sieć Odyna", "ZwojPrzytrzymanieV1", 5f,
                new ConfigDescription("0.40.559: ile sekund trzymać przycisk użycia, żeby przeczytać Zwój Odyna (pasek postępu; puszczenie, ruch albo cios przerywa bez zużycia). 0 = dawne użycie jednym kliknięciem.",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        /// <summary>
        /// 5 seconds when the config is not bound; otherwise the bound value after
        /// ScrollHoldRules.Clamp.
        /// </summary>
        internal static float Hold {
            get { return HoldCfg == null ? 5f : ScrollHoldRules.Clamp(HoldCfg.Value); }
        }

        internal static bool Reading(Player p) {
            var m = p != null ? p.GetComponent<MagiaScrollRead>() : null;
            return m != null && m.enabled;
        }

        // Wejście drogi zwoju. False = przytrzymanie wyłączone, zrób starą drogę.
        internal static bool Begin(Player p, Inventory inv, ItemDrop.ItemData item, int id, string name) {
            // False sends the caller to the single-click path. A second Use while a read is
            // running returns true and leaves the timer alone. A null inventory falls back to the
            // player's own.
            if (p == null || item == null || ScrollHoldRules.Instant(Hold)) {
                return false;
            }
            var m = p.GetComponent<MagiaScrollRead>();
            if (m != null && m.enabled) {
                return true;  // już czyta – nie zeruj zegara
            }
            if (m == null) {
                m = p.gameObject.AddComponent<MagiaScrollRead>();
            }
            m.Init(p, inv != null ? inv : p.GetInventory(), item, id, name);
            return true;
        }

        private Player _p;
        private Inventory _inv;
        private ItemDrop.ItemData _item;
        private int _id;
        private string _name = "";
        private string _button = "";
        private int _mode;  // 1 przycisk gry, 2 mysz, 0 bez przycisku
        /// <summary>
        /// _released counts seconds the button has been up without a break and drops back to 0 when
        /// held again. _hp is the highest health seen, the baseline for damage.
        /// </summary>
        private float _t;
        private float _released;
        private float _hp;
        private Vector3 _at;

        private void Init(Player p, Inventory inv, ItemDrop.ItemData item, int id, string name) {
            _p = p;
            _inv = inv;
            _item = item;
            _id = id;
            _name = name ?? "zwój";
            _t = 0f;
            _released = 0f;
            _at = p.transform.position;
            _hp = ((Character)p).GetHealth();
            _mode = 0;
            _button = "";
            // Tryb z TEGO Use – puszczenie po drodze nie zmienia, za co trzymano.
            for (int i = 1; i <= 8 && _mode == 0; i++) {
                if (ZInput.GetButton("Hotbar" + i)) { _mode = 1; _button = "Hotbar" + i; }
                else if (ZInput.GetButton("Hotbar" + i + "Alt")) { _mode = 1; _button = "Hotbar" + i + "Alt"; }
            }
            if (_mode == 0 && ZInput.GetMouseButton(1)) {
                _mode = 2;
            }
            // Enabling turns on Update and OnGUI. The notice stays one second longer than the
            // hold.
            enabled = true;
            Started++;
            MagiaScrollHand.Mark(p, id, Hold);
            MagiaFlow549.Note(ScrollHoldRules.StartText(_name, Hold), Hold + 1f);
        }

        private bool Held() {
            if (_mode == 1) {
                return ZInput.GetButton(_button);
            }
            if (_mode == 2) {
                return ZInput.GetMouseButton(1);
            }
            return true;
        }

        private void Update() {
            try {
                // A missing, non-local or dead player ends the read as Gone.
                if (_p == null || _p != Player.m_localPlayer || ((Character)_p).IsDead()) {
                    End(ScrollHoldRules.Stop.Gone, true);
                    return;
                }
                _t += Time.deltaTime;
                if (_mode != 0) {
                    _released = Held() ? 0f : _released + Time.deltaTime;
                }
                float hp = ((Character)_p).GetHealth();
                // Healing raises the baseline, so damage is measured from the highest health seen
                // during the read.
                if (hp > _hp) {
                    _hp = hp;
                }
                // Only horizontal distance counts; jumping or falling in place does not break the
                // read.
                var d = _p.transform.position - _at;
                d.y = 0f;
                var why = ScrollHoldRules.Verdict(_t, Hold, _mode == 0 ? -1f : _released, d.magnitude,
                    _hp - hp, _inv != null && _inv.ContainsItem(_item));
                if (why == ScrollHoldRules.Stop.None) {
                    return;
                }
                if (why == ScrollHoldRules.Stop.Done) {
                    // No stop text on success. When Use fails the item stays and the read still
                    // ends as Done.
                    bool ok = MagiaOdynScrolls.Use(_p, _id);
                    if (ok && _inv != null) {
                        _inv.RemoveOneItem(_item);
                    }
                    if (ok) {
                        Finished++;
                    }
                    End(why, false);
                } else {
                    End(why, true);
                }
            } catch (Exception e) {
                // An exception ends the read as Gone without a notice, counted as cancelled.
                MagiaLog.Site("MagiaScrollRead.Update", e);
                End(ScrollHoldRules.Stop.Gone, false);
            }
        }

        /// <summary>
        /// Every stop other than Done counts as cancelled, Gone included, but Gone never shows
        /// text. Clearing _item also stops the bar drawing.
        /// </summary>
        private void End(ScrollHoldRules.Stop why, bool note) {
            if (why != ScrollHoldRules.Stop.Done) {
                Cancelled++;
            }
            MagiaScrollHand.Mark(_p, 0, 0f);
            enabled = false;
            string say = note ? ScrollHoldRules.StopText(why) : null;
            if (say != null && why != ScrollHoldRules.Stop.Gone) {
                MagiaFlow549.Note(say, 3f);
            }
            _item = null;
            _inv = null;
        }

        // Zniszczenie w trakcie czytania zwalnia dłoń zwoju.
        private void OnDestroy() {
            // Releases the hand mark only if destroyed in the middle of a read.
            if (enabled && _p != null) {
                MagiaScrollHand.Mark(_p, 0, 0f);
            }
        }

        // Pasek postępu.
        private static Texture2D s_white;

        /// <summary>
        /// Draws only on Repaint, scaled from a 1080-pixel height: at 2160 the scale is 2, giving a
        /// 640×24 bar, centred, 70% down the screen. The bar sits on a dark frame 2 scaled pixels
        /// wider on each side and fills by Progress.
        /// </summary>
        private void OnGUI() {
            if (MagiaHudGate.ConsoleOpen) {
                return;
            }
            if (!enabled || _item == null || Event.current == null || Event.current.type != EventType.Repaint) {
                return;
            }
            if (s_white == null) {
                s_white = Texture2D.whiteTexture;
            }
            float s = Screen.height / 1080f;
            float w = 320f * s, bh = 12f * s;
            var back = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.7f, w, bh);
            var prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(back.x - 2f * s, back.y - 2f * s, back.width + 4f * s, back.height + 4f * s), s_white);
            GUI.color = new Color(0.86f, 0.7f, 0.32f, 0.95f);
            GUI.DrawTexture(new Rect(back.x, back.y, back.width * ScrollHoldRules.Progress(_t, Hold), back.height), s_white);
            GUI.color = prev;
        }
    }
}
