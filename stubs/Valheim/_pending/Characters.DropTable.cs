// The game's stand-in: DropTable placeholder (another part owns it) with only what the characters part uses.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public List<GameObject> GetDropList() => new List<GameObject>();
}
