/*
 * Fires the Dagaz cleansing bolt. Fire settles payment from a charge, cast flow or energy,
 * cleanses the caster and spawns a moving object carrying this component. Update moves it by
 * sphere casts until it hits a character or the world, or runs out of distance. Players and tamed
 * characters it hits are cleansed, and a world hit or the end of the path spawns a DagazWashPatch
 * whose lifetime scales with the energy in _mana.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>Prawy przycisk Dagaz: pocisk lecący w punkt celowania. Trafienie
    /// gracza albo oswojonego sojusznika czyści jego status tą samą funkcją
    /// co oczyszczenie klawiszem E; trafienie innej postaci tylko gasi pocisk,
    /// a trafienie świata zostawia na chwilę oczyszczający krąg.</summary>
    internal class DagazWash : MonoBehaviour
    {
        /// <summary>
        /// Reused sphere-cast query; its Hits array holds the results of the latest Cast.
        /// </summary>
        private readonly MagiaProjectileQuery _query = new MagiaProjectileQuery();
        internal const float Cost = 20f;
        private Vector3 _dir;
        /// <summary>
        /// Distance still to travel, in metres.
        /// </summary>
        private float _left;
        /// <summary>
        /// Energy carried by the bolt, which sets the patch lifetime in Land.
        /// </summary>
        private float _mana;

        /// <summary>Rzut prawym: sprawdza ładunek i energię, zanim wystrzeli.</summary>
        internal static bool Fire(Player p)
        {
            string why;
            // An overflow throw needs both light throw and Dagaz cast flow enabled; the second
            // argument tells Kind whether gathered flow already covers Cost.
            bool overflow = MagiaLightThrow.On && MagiaCastFlow.DagazOn;
            var kind = MagiaLightThrow.Kind(
                overflow, overflow && DagazCastFlow.E >= Cost, "Dagaz");
            if (LightThrowRules.NeedsCharge(kind) && !MagiaCharges.CanSpend("Dagaz", out why))
            {
                if (why != null) p.Message(MessageHud.MessageType.Center, why);
                return false;
            }
            // With flow on but no overflow, gathered flow must already reach Cost; with flow off,
            // energy pays Cost directly.
            if (!overflow && MagiaCastFlow.DagazOn &&
                !CastFlowRules.Complete(DagazCastFlow.E, Cost))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało przepływu na oczyszczenie.");
                return false;
            }
            if (!overflow && !MagiaCastFlow.DagazOn && !MagiaEnergy.HaveRaw(p, Cost))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru na oczyszczenie.");
                return false;
            }
            if (!overflow && !MagiaCastFlow.DagazOn)
                MagiaEnergy.Pay(p, Cost, EnergyUse.Cast);
            if (LightThrowRules.SpendsCharge(kind) &&
                !MagiaCharges.TrySpend("Dagaz", out why)) return false;
            // Dźwięk już po zaliczonej płatności: odrzucony rzut nie gra nagrania.
            try
            {
                MagiaSoftTone.Play(MagiaSoftTone.Voice.Dagaz, p.transform.position, true,
                    RuneOfDagazPlugin.SoundGain());
            }
            catch (Exception e) { MagiaLog.Site("DagazWash.Fire#1", e); }
            // Rzucający sam też zostaje oczyszczony.
            Clear(p);
            Vector3 start, end;
            MagiaBeam.Aim(p, 48f, out start, out end, true);
            Vector3 d = end - start;
            // A near-zero aim vector falls back to the player's facing, so the normalized
            // direction stays meaningful.
            if (d.sqrMagnitude < 0.01f) d = p.transform.forward;
            var go = new GameObject("DagazOczyszczenie");
            var hit = go.AddComponent<DagazWash>();
            // Example: overflow with 12 gathered gives 32, so Land arms a patch for about 10.7 s;
            // otherwise 20 gives about 6.7 s.
            hit._mana = overflow ? Cost + DagazCastFlow.E : Cost;
            hit._dir = d.normalized;
            go.transform.position = start + hit._dir * 0.7f;
            hit._left = Vector3.Distance(go.transform.position, end);
            // The bolt starts 0.7 m ahead of the aim origin; the 0.35 m minimum leaves at least
            // one movement step before it lands.
            if (hit._left < 0.35f) hit._left = 0.35f;
            // Wygląd pocisku lokalnie i dla innych graczy.
            MagiaBeam.BoltBody(go.transform, new Color(1f, 0.92f, 0.62f, 1f), 0.26f);
            MagiaPeerLook.Bolt(p, go.transform.position, go.transform.position + hit._dir * hit._left,
                new Color(1f, 0.92f, 0.62f, 1f), new Color(1f, 0.9f, 0.62f, 0.6f), Cost, go, 0, 0f, 0f);
            Light wl = MagiaGraphics.Track(go.AddComponent<Light>());
            wl.type = LightType.Point;
            wl.color = new Color(1f, 0.9f, 0.62f);
            wl.intensity = 2.0f;
            wl.range = 5f;
            wl.shadows = LightShadows.None;
            p.Message(MessageHud.MessageType.Center, "Oczyszczenie.");
            return true;
        }

        private void Update()
        {
            // Cost doubles as the speed, 20 m/s: at 60 fps a step is about 0.33 m, cut to what
            // remains of _left.
            float step = Cost * Time.deltaTime;
            if (step > _left) step = _left;
            MagiaBeam.Spin(transform);
            // No distance left means the aim point was reached without a hit.
            if (step <= 0.001f)
            {
                Land(transform.position);
                return;
            }
            int count = _query.Cast(
                transform.position, 0.2f, _dir, step, Physics.AllLayers);
            // A negative count is treated as a failed query and removes the bolt.
            if (count < 0)
            {
                Destroy(gameObject);
                return;
            }
            RaycastHit[] hits = _query.Hits;
            for (int i = 0; i < count; i++)
            {
                // Only the first hit that is not skipped is acted on; a world hit places the patch
                // 0.3 m off the surface along its normal.
                if (hits[i].collider == null) continue;
                var ch = hits[i].collider.GetComponentInParent<Character>();
                if (ch != null)
                {
                    // Dead characters and the local player, already cleansed in Fire, are passed
                    // over so later hits can still count.
                    if (ch.IsDead() || ch == Player.m_localPlayer) continue;
                    if (ch.IsPlayer() || ch.IsTamed()) Clear(ch);
                    // Any other living character stops the bolt without a cleanse or a patch.
                    Destroy(gameObject);
                }
                else Land(hits[i].point + hits[i].normal * 0.3f);
                return;
            }
            transform.position += _dir * step;
            _left -= step;
        }

        private void Land(Vector3 pos)
        {
            var go = new GameObject("DagazKlap");
            go.transform.position = pos;
            // Patch lifetime is a third of _mana, at least 1 s.
            go.AddComponent<DagazWashPatch>().Arm(Mathf.Max(1f, _mana / 3f));
            Destroy(gameObject);
        }

        /// <summary>Czyści status postaci i odtwarza przy niej efekt trafienia
        /// wspierającego maga dvergrów.</summary>
        internal static void Clear(Character ch)
        {
            // The network request and the effect are tried separately, so a failing request still
            // lets the effect play.
            try { DagazCleanseNet.Request(ch); }
            catch (Exception e) { MagiaLog.Site("DagazWash.Clear#1", e); }
            try
            {
                MagiaGameFx.Once("dagaz-" + ch.GetInstanceID(), 0.8f,
                    new[] { "fx_DvergerMage_Support_hit", "fx_DvergerMage_Support_start" },
                    ch.GetCenterPoint(), 1.3f, 0.6f);
            }
            catch (Exception e) { MagiaLog.Site("DagazWash.Clear#2", e); }
        }
    }
}
