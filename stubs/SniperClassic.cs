// Stand-in for another mod, SniperClassic: its reload controller, which the plug-in finds by name
// and patches by hand (Reload, ReloadBR, EnableReloadBar), with the reload quality the host sets.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SniperClassic
{
    public class ReloadController : MonoBehaviour
    {
        public int quality;
        public bool failedReload;
        public int GetReloadQuality() => quality;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload(float lingerTimer) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadBR(float lingerTimer, bool forceFail) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableReloadBar(float reloadTime) { }
    }
}
