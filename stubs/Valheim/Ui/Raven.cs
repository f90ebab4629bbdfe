// The game's stand-in: Raven, the guide bird (Hugin, or Munin) that brings the game's tutorial texts. It
// holds its model (m_visual, a child) and which raven it is; the stand-in's world has none placed.
using UnityEngine;

public class Raven : MonoBehaviour
{
    public GameObject m_visual;
    public bool m_isMunin;

    public void Awake()
    {
        if (m_visual != null) return;
        m_visual = new GameObject("visual");
        m_visual.transform.SetParent(transform, false);
    }
}
