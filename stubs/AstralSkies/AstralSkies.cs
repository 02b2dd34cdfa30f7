// Stand-in for the third-party sky mod (AstralSkies) that draws its own Moon: only its plug-in
// class, which the loader lists under its GUID; the plug-in calls none of its members.
using BepInEx;

namespace AstralSkies {
    [BepInPlugin("com.zephyrfit.astralskies", "Astral Skies", "1.0.0")]
    public class AstralSkiesPlugin : BaseUnityPlugin {
    }
}
