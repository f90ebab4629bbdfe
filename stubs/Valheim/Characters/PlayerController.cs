// The game's stand-in: PlayerController (reads the player's buttons each fixed step and the mouse each frame
// and passes them to the local Player as controls and look, as the game does).
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    protected Player m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_character == null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        move = m_character.transform.rotation * move;
        bool attack = ZInput.GetButtonDown("Attack"), attackHold = ZInput.GetButton("Attack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack"), secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block"), blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump"), crouch = ZInput.GetButtonDown("Crouch"), run = ZInput.GetButton("Run");
        bool autoRun = ZInput.GetButtonDown("AutoRun");
        m_character.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, autoRun, false);
    }

    // the mouse turns the player and tilts the look, each frame after the others have moved
    private void LateUpdate()
    {
        if (m_character == null || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        Vector2 look = TakeInput() ? new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) : Vector2.zero;
        m_character.SetMouseLook(look);
    }

    private bool TakeInput() => !InventoryGui.IsVisible() && m_character.TakeInput();
}
