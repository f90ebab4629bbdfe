/*
 * A status effect that clamps its lifetime to 0.1–150 s and takes its icon from the RuneOfEihwaz
 * item prefab when ObjectDB provides one. After base setup it attaches the step visual when the
 * target is a player. Stopping it ends the step-energy state, but only for the local player.
 */
using UnityEngine;
using HarmonyLib;

namespace MagiaRuniczna
{
    // Status lekkiego kroku Eihwaza z ikoną runy i wizualem kroku.
    public sealed class SE_EihwazLightStep626 : SE_Stats
    {
        private Player _player;

        public override void Setup(Character character)
        {
            m_ttl = Mathf.Clamp(m_ttl, 0.1f, 150f);
            _player = character as Player;

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("RuneOfEihwaz") : null;
            var rune = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (rune != null) m_icon = rune.m_itemData.GetIcon();

            base.Setup(character);
            if (_player != null) EihwazStepVisual626.Ensure(_player);
        }

        public override void Stop()
        {
            base.Stop();
            if (_player != null && _player == Player.m_localPlayer)
                MagiaEihwazStepEnergy626.End();
        }
    }
}
