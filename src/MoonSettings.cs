/*
 * Option enums choosing the moon's path mode and surface mode.
 */
using UnityEngine;

namespace MoonPhases
{
    internal enum MoonPathMode { Astronomical, Vanilla }
    internal enum MoonSurfaceMode { Procedural, Realistic }
}
