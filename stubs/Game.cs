// Stand-in for the game (RoR2, EntityStates, Rewired): plain data the host sets, events it raises,
// and real, non-inlined methods where the plug-in patches the game, so that the patches run when
// the host calls them. No game logic beyond what those methods must do to be observed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary = 0, Secondary = 1, Utility = 2, Special = 3 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

    public class UserProfile { public float gamepadVibrationScale = 1f; }

    public class LocalUser
    {
        public Rewired.Player inputPlayer;
        public UserProfile userProfile = new UserProfile();
        public CharacterBody cachedBody;
        public CameraRigController cameraRigController;
        public RoR2.UI.MPEventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public class CameraRigController : MonoBehaviour { public Vector3 rawScreenShakeDisplacement; }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f, shield, barrier, fullHealth = 100f, fullShield;
        public bool alive => health > 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public struct HitGroundInfo { public Vector3 velocity; public Vector3 position; }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public event HitGroundDelegate onHitGroundAuthority;
        public bool isGrounded = true;
        public Vector3 velocity;
        public void HitGround(HitGroundInfo info) => onHitGroundAuthority?.Invoke(ref info);
    }

    public class Inventory : MonoBehaviour
    {
        public event Action onInventoryChanged;
        public event Action<ItemIndex> onItemAddedClient;
        /// <summary>
        /// Keeps no item count, unlike the game, where GiveItem adds to the item's stack. Here it
        /// only raises onItemAddedClient and then onInventoryChanged.
        /// </summary>
        public void GiveItem(ItemIndex index) { onItemAddedClient?.Invoke(index); onInventoryChanged?.Invoke(); }
    }

    public enum ItemIndex { None = -1 }
    public class ItemDef { public ItemTier tier; }

    public static class ItemCatalog
    {
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < itemDefs.Count ? itemDefs[(int)i] : null;
    }

    public class PickupDef { public ItemTier itemTier; public Color baseColor; }

    public static class PickupCatalog
    {
        public static readonly List<PickupDef> pickupDefs = new List<PickupDef>();
        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < pickupDefs.Count ? pickupDefs[i.value] : null;
    }

    public static class BodyCatalog
    {
        public static readonly List<string> bodyNames = new List<string>();
        public static string GetBodyName(BodyIndex i) => i >= 0 && (int)i < bodyNames.Count ? bodyNames[(int)i] : null;
    }

    public enum TeamIndex { Player, Monster }
    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class AimAssistTarget : MonoBehaviour
    {
        public static readonly List<AimAssistTarget> instancesList = new List<AimAssistTarget>();
        public TeamComponent teamComponent;
        void Awake() => instancesList.Add(this);
        void OnDestroy() => instancesList.Remove(this);
    }

    public class SurfaceDef : ScriptableObject { }

    public class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;
        public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position)
        {
            var p = collider ? collider.GetComponent<SurfaceDefProvider>() : null;
            return p ? p.surfaceDef : null;
        }
    }

    public class DamageDealtMessage { public GameObject attacker, victim; public float damage; public bool crit; public Vector3 position; }
    public class DamageReport { public CharacterBody attackerBody, victimBody; }

    public static class GlobalEventManager
    {
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static void Damage(DamageDealtMessage m) => onClientDamageNotified?.Invoke(m);
        public static void Death(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
    }

    public enum EquipmentIndex { None = -1 }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody;
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;
        public void Activate(EquipmentIndex i) => onServerEquipmentActivated?.Invoke(this, i);
    }

    public class GameEndingDef : ScriptableObject { public bool isWin; }
    public class RunReport { public GameEndingDef gameEnding; }

    public class Run : MonoBehaviour
    {
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public void GameOver(RunReport r) => onClientGameOverGlobal?.Invoke(this, r);
        void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public class CharacterBody : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public CharacterMotor characterMotor;
        public Inventory inventory;
        public SkillLocator skillLocator;
        public ModelLocator modelLocator;
        public TeamComponent teamComponent;
        public float level = 1f, moveSpeed = 7f, sprintingSpeedMultiplier = 1.45f, attackSpeed = 1f;
        public bool isSprinting;
        public Color bodyColor;
        public BodyIndex bodyIndex;
        public Vector3 corePosition => transform.position;
    }

    public enum BodyIndex { None = -1 }

    public class GenericSkill : MonoBehaviour
    {
        public EntityStateMachine stateMachine;
        public int stock = 1;
        public EntityStates.SerializableEntityStateType activationState;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnExecute() { stock--; if (stateMachine) stateMachine.SetState(activationState.Instantiate()); }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public SkillSlot FindSkillSlot(GenericSkill s)
            => !s ? SkillSlot.None : s == primary ? SkillSlot.Primary : s == secondary ? SkillSlot.Secondary
             : s == utility ? SkillSlot.Utility : s == special ? SkillSlot.Special : SkillSlot.None;
        public GenericSkill GetSkill(SkillSlot slot)
            => slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary
             : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.EntityState state;
        public CommonComponentCache commonComponents;
        public struct CommonComponentCache { public CharacterBody characterBody; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityStates.EntityState newState)
        {
            if (newState != null) newState.outer = this;
            state = newState;
        }

        // The game's FixedUpdate: the running state ages.
        void Update() { if (state != null) state.fixedAge += Time.deltaTime; }

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            foreach (var m in go.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }
    }

    public class BulletAttack
    {
        public GameObject owner;
        public struct FireArgs { }
        /// <summary>
        /// Fires nothing here: no ray is cast and no damage is dealt, unlike the game's
        /// BulletAttack.Fire, which traces the bullets and hits what they strike.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(FireArgs args) { }
        public void Fire() => Fire(new FireArgs());
    }

    public class BlastAttack
    {
        public GameObject attacker;
        public Vector3 position;
        public float radius;
        /// <summary>
        /// Empty here and returns nothing, unlike the game's BlastAttack.Fire, which damages what
        /// lies in the radius and returns a result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() { }
    }

    public class FootstepHandler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Footstep(string childName, GameObject footstepEffect) { }
    }

    public class Interactor : MonoBehaviour { }

    public class PurchaseInteraction : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator) { }
    }

    public class UserAchievementManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrantAchievement(string achievementDef) { }
    }

    public struct PickupIndex { public int value; public PickupIndex(int v) { value = v; } }

    public class GenericPickupController : MonoBehaviour
    {
        public struct PickupInfo { public PickupIndex pickupIndex; }
        public struct CreatePickupInfo { public PickupInfo pickup; }
    }

    public class PickupDropletController : MonoBehaviour
    {
        /// <summary>
        /// Spawns no droplet, unlike the game.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) { }
    }

    public class ChefController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveLocalProjectileReference() { }
    }

    public class SceneDef : ScriptableObject { public string baseSceneName = ""; public int stageOrder; }

    public class Stage : MonoBehaviour
    {
        public SceneDef sceneDef;
        public static event Action<Stage> onStageStartGlobal;
        public static void Begin(Stage s) => onStageStartGlobal?.Invoke(s);
    }

    public class SceneExitController : MonoBehaviour
    {
        public SceneDef destinationScene;
        public static event Action<SceneExitController> onBeginExit;
        public void Begin() => onBeginExit?.Invoke(this);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public bool isCharging, isIdle = true;
    }

    public static class PauseManager
    {
        public static bool isPaused;
        public static void TogglePauseScreen() => isPaused = !isPaused;
    }

    public static class InputBindingDisplayController
    {
        public static Action onBindingsChanged;
    }

    public static class DefaultControllerMaps
    {
        public static string xbox360ControllerName = "Xbox 360 Controller";
        public static string xboxOneControllerName = "Xbox One Controller";
    }

    public static class Glyphs
    {
        private struct GlyphKey
        {
            public string deviceName; public int elementId;
            public GlyphKey(string deviceName, int elementId) { this.deviceName = deviceName; this.elementId = elementId; }
        }
        private static readonly Dictionary<GlyphKey, string> glyphMap = new Dictionary<GlyphKey, string>();
        public static string Lookup(string device, int element) => glyphMap.TryGetValue(new GlyphKey(device, element), out var s) ? s : null;
    }
}

namespace RoR2.Skills { public class SkillDef { } }

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour { public GameObject owner; }
    public struct FireProjectileInfo { public GameObject owner; }
    public class ProjectileManager
    {
        public static ProjectileManager instance = new ProjectileManager();
        /// <summary>
        /// Spawns no projectile, unlike the game's ProjectileManager.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) { }
    }
}

namespace RoR2.GamepadVibration
{
    public class GamepadVibrationController
    {
        public static int applied;
        /// <summary>
        /// Drives no motor, unlike the game. Each call only adds one to the static counter, and
        /// StopVibration sets it back to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyVibration() { applied++; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopVibration() { applied = 0; }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public struct CameraModeContext { public CameraInfo cameraInfo; public TargetInfo targetInfo; public ViewerInfo viewerInfo; }
        public struct CameraInfo { public Camera sceneCam; }
        public struct TargetInfo { public GameObject target; public CharacterBody body; public bool isSprinting; }
        public struct ViewerInfo { public LocalUser localUser; public RoR2.UI.MPEventSystem eventSystem; public bool hasCursor, isUIFocused; }
        public struct CollectLookInputResult { public Vector2 lookInput; }
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        /// <summary>
        /// Always yields zero look input, unlike the game's camera mode, which reads mouse or stick
        /// input.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectLookInputInternal(object instanceData, ref CameraModeContext context, out CollectLookInputResult output)
        { output = default; }
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        public enum InputSource { Keyboard, Gamepad }
        public InputSource currentInputSource = InputSource.Gamepad;
        public bool isCursorVisible;
    }

    public class MPButton : UnityEngine.UI.Selectable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerEnter(UnityEngine.EventSystems.BaseEventData eventData) { }
        public Action onClick;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeClick() => onClick?.Invoke();
    }

    public class HGButton : MPButton
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClickCustom() { }
    }

    public class ScoreboardController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDisable() { }
    }

    // The game's HUD: its scoreboard shows while the local player's "info" button reads held.
    public class HUD : MonoBehaviour
    {
        public LocalUser localUser;
        public ScoreboardController scoreboard;
        void Update()
        {
            bool info = localUser?.inputPlayer != null && localUser.inputPlayer.GetButton("info");
            if (info && !scoreboard) scoreboard = gameObject.AddComponent<ScoreboardController>();
            else if (!info && scoreboard) { Destroy(scoreboard); scoreboard = null; }
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable() { }
    }

    public class HGGamepadInputEvent : MonoBehaviour
    {
        public string actionName;
        public GameObject[] enabledObjectsIfActive;
        bool couldAcceptInput;
        /// <summary>
        /// Always gives true here, unlike the game, where the answer depends on the state of the UI
        /// and its event system.
        /// </summary>
        bool CanAcceptInput() => true;
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge { get; set; }
    }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type t) { stateType = t; }
        public EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class BaseState : EntityState { }
}

namespace EntityStates
{
    // The game's melee swing state; the swing begins in BeginMeleeAttackEffect.
    public class BasicMeleeAttack : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void BeginMeleeAttackEffect() { }
    }
}

namespace EntityStates.Croco { public class Slash : BasicMeleeAttack { } }

namespace EntityStates.Railgunner.Reload
{
    public class Reloading : BaseState
    {
        // Whether the boost lands: the host sets it.
        public bool boostLands;
        /// <summary>
        /// The result is only the host-set field and does not depend on reload timing, as it does
        /// in the game.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttemptBoost() => boostLands;
    }
}

namespace Rewired
{
    public class Player
    {
        // What the pad's buttons read as this frame; the host sets it.
        public readonly HashSet<int> held = new HashSet<int>();
        public readonly HashSet<int> down = new HashSet<int>();
        // A name reads the same sets through its action id; only "info" (19) is known here.
        static readonly Dictionary<string, int> actionIds = new Dictionary<string, int> { ["info"] = 19 };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButton(int actionId) => held.Contains(actionId);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButtonDown(int actionId) => down.Contains(actionId);
        /// <summary>
        /// Only "info" resolves here, and any other name reads false. Rewired instead resolves
        /// every action defined in its input manager.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButton(string actionName) => actionIds.TryGetValue(actionName, out var id) && held.Contains(id);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetButtonDown(string actionName) => actionIds.TryGetValue(actionName, out var id) && down.Contains(id);
    }
}
