using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
    }
}
