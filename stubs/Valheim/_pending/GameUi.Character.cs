// The game's stand-in: placeholder Character for the UI part until the characters part's lands.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float GetHealth() => 0f;
    public virtual float GetMaxHealth() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual bool IsDead() => false;
    public static List<Character> GetAllCharacters() => new List<Character>();
}
