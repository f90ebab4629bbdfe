/*
 * Arm starts a timed field for the local player. It sets a local expiry, writes a network-time
 * expiry in milliseconds to the player's ZDO, and turns on one persistent object built by
 * BindField. Tick first mirrors other players' fields by reading that key and creating, moving or
 * destroying one local object per player ID. It then keeps the local object on the player and
 * refreshes DagazAura, hiding the object once the local expiry has passed. The local expiry uses
 * Time.time, while the shared one uses network time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfDagaz
{
    // Pole wokol gracza: po uzbrojeniu przez zadany czas podaza za graczem wlasny
    // obiekt z ForceField i Demisterem, ktory odpycha czastki dymu.
    internal static class DagazPocket
    {
        private static GameObject s_go;
        private static ParticleSystemForceField s_field;
        private static Component s_demister;
        private static float s_until;

        // Klucz ZDO gracza: czas sieciowy (ms), do ktorego pole jest aktywne. Dzieki
        // niemu inni klienci odtwarzaja pole u siebie.
        internal const string ZPocketUntil = "mr_dagaz_klab";

        internal static void Arm(float seconds, float radius)
        {
            // The duration is at least 1 s, so a request for 0.2 s lasts 1 s.
            s_until = Time.time + Mathf.Max(1f, seconds);
            // zapis czasu wygasniecia w ZDO gracza
            try
            {
                Player owner = Player.m_localPlayer;
                ZNetView ov = owner != null ? owner.GetComponent<ZNetView>() : null;
                if (ov != null && ov.IsValid() && ZNet.instance != null)
                    ov.GetZDO().Set(ZPocketUntil, (long)(ZNet.instance.GetTimeSeconds() * 1000.0
                        + Mathf.Max(1f, seconds) * 1000.0));
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.Arm#1", ex); }

            Ensure();
            if (s_go != null) s_go.SetActive(true);
            // Full strength with radius 1.6 gives endRange 1.6 and gravity -20.
            DagazAir.SetPush(s_field, 1.6f, 1f);
        }

        // Pola innych graczy odtwarzane z ZDO (ForceField dziala tylko lokalnie).
        private static readonly Dictionary<long, GameObject> s_remote = new Dictionary<long, GameObject>();

        private static void TickRemote()
        {
            try
            {
                if (ZNet.instance == null) return;
                long nowMs = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                List<Player> all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || p == Player.m_localPlayer) continue;
                    ZNetView pv = p.GetComponent<ZNetView>();
                    if (pv == null || !pv.IsValid()) continue;
                    // A missing key reads 0, so a player who never armed a field counts as
                    // expired.
                    long until = pv.GetZDO().GetLong(ZPocketUntil, 0);
                    long id = p.GetPlayerID();
                    GameObject pocket;
                    // pocket stays null when the ID is absent, and Unity's null check is also true
                    // for a destroyed object.
                    s_remote.TryGetValue(id, out pocket);
                    if (until > nowMs)
                    {
                        if (pocket == null)
                        {
                            // wlasny, lokalny obiekt z polem dla tego gracza
                            pocket = new GameObject("DagazKlabGracza");
                            ParticleSystemForceField rf = null;
                            Component rd = null;
                            DagazAir.BindField(pocket, ref rf, ref rd);
                            DagazAir.SetPush(rf, 1.6f, 1f);
                            s_remote[id] = pocket;
                        }
                        pocket.transform.position = p.transform.position;
                    }
                    else if (pocket != null)
                    {
                        // A pocket is destroyed only while its player is still listed with an
                        // expired time.
                        UnityEngine.Object.Destroy(pocket);
                        s_remote.Remove(id);
                    }
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfDagaz/DagazAir.TickRemote#1", ex); }
        }

        internal static void Tick()
        {
            // pola innych graczy obslugujemy zawsze
            TickRemote();

            Player owner = Player.m_localPlayer;
            // The object is hidden but kept, so a later Arm only needs to turn it back on.
            if (s_go == null || owner == null || Time.time > s_until)
            {
                if (s_go != null && s_go.activeSelf) s_go.SetActive(false);
                return;
            }

            // Runs every frame, which keeps renewing the aura's 0.25 s window while the field
            // lasts.
            s_go.transform.position = owner.transform.position;
            // Otoczka Dagaza nad graczem z aktywnym polem.
            DagazAura.Touch(owner.transform.position);
        }

        private static void Ensure()
        {
            if (s_go != null) return;
            s_go = new GameObject("DagazKlab");
            // The object survives scene loads, so Ensure builds it only once.
            UnityEngine.Object.DontDestroyOnLoad(s_go);
            DagazAir.BindField(s_go, ref s_field, ref s_demister);
        }
    }
}
