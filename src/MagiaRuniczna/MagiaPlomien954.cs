using UnityEngine;

namespace MagiaRuniczna;

// Ogien plomien954 dostaje Start()+Update(): czastki i ich renderery sa
// WYLACZONE, gdy obiekt GatePath jest nieaktywny, i WLACZONE, gdy jest aktywny
// albo nie ustawiono GatePath. Lokalnie na kazdym kliencie, bezstanowo
// (stan gate decyduje), sprawdzane co 0.4 s.
public sealed class MagiaPlomien954 : MonoBehaviour
{
    // Sciezka dziecka wzgledem obiektu z ZNetView (np. "_gate"); "" = brak: zawsze wlaczone.
    public string GatePath = "";

    private Transform _gate;
    private bool _init;
    private bool _on = true;
    private float _next;
    private ParticleSystem[] _ps;
    private ParticleSystemRenderer[] _pr;

    private void Start()
    {
        // Passing true also collects inactive children, so parts that are switched off still get
        // toggled once their objects become active.
        _ps = GetComponentsInChildren<ParticleSystem>(true);
        _pr = GetComponentsInChildren<ParticleSystemRenderer>(true);
        ZNetView nv = GetComponentInParent<ZNetView>();
        if (nv != null && !string.IsNullOrEmpty(GatePath))
            _gate = nv.transform.Find(GatePath);
    }

    private void Update()
    {
        if (Time.time < _next)
            return;
        // Time.time starts at zero, so the first check runs on the first Update.
        _next = Time.time + 0.4f;
        bool on = _gate == null || _gate.gameObject.activeInHierarchy;
        // The first tick after Start always applies the state, so renderers and particle systems
        // match the gate even if they began in another state.
        if (_init && on == _on)
            return;
        _init = true;
        _on = on;
        // Pelne wlaczenie/wylaczenie: renderer OFF ukrywa zyjace czastki,
        // ktorych Stop() nie usuwa natychmiast.
        if (_pr != null)
            foreach (ParticleSystemRenderer r in _pr)
                if (r != null) r.enabled = on;
        if (_ps != null)
            foreach (ParticleSystem p in _ps)
            {
                if (p == null) continue;
                if (on) p.Play();
                else p.Stop();
            }
    }
}
