/*
 * Plain container of per-skill feedback settings with public fields and fixed defaults, and no
 * behaviour.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace DualSenseRain;

internal sealed class SkillFeel
{
    public TFx Ready;
    public bool HasReady;
    public HFx ShotHaptic;
    public int MeleeHit;
    public int PulseAmp = -1, PulseFreq = 40, PulseStart = -1;
    public float PulseDur = 0.06f;
    public int ShotKick = -1;
}
