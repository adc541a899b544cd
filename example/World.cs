// The game world the scenarios play in: a survivor body with its skills and state machines, and
// the game's states made by name (the real ones live in the game).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Example
{
    public static class States
    {
        static readonly ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GameStates"), AssemblyBuilderAccess.Run).DefineDynamicModule("GameStates");
        static readonly Dictionary<string, Type> made = new Dictionary<string, Type>();

        // The state type of that full name, deriving from the game's base (a melee swing when asked).
        public static Type Get(string fullName, Type baseType = null)
        {
            if (made.TryGetValue(fullName, out var t)) return t;
            var tb = module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Class, baseType ?? typeof(BaseState));
            tb.DefineField("duration", typeof(float), FieldAttributes.Public);
            return made[fullName] = tb.CreateType();
        }

        public static EntityState New(string fullName, float duration = 0f)
        {
            var st = (EntityState)Activator.CreateInstance(Get(fullName));
            st.GetType().GetField("duration").SetValue(st, duration);
            return st;
        }
    }

    public static partial class Host
    {
        public static readonly Dictionary<string, GenericSkill> Skills = new Dictionary<string, GenericSkill>();
        public static readonly Dictionary<string, EntityStateMachine> Machines = new Dictionary<string, EntityStateMachine>();

        // A survivor body for the local user: health, motor, inventory, team, a model with its
        // footstep handler, state machines Body and Weapon, and four skills: utility on Body, the
        // others on Weapon.
        public static CharacterBody MakeBody(string name)
        {
            if (Body) UnityEngine.Object.Destroy(Body.gameObject);
            Skills.Clear(); Machines.Clear();
            var go = new GameObject(name + "(Clone)");
            var b = go.AddComponent<CharacterBody>();
            if (!BodyCatalog.bodyNames.Contains(name)) BodyCatalog.bodyNames.Add(name);
            b.bodyIndex = (BodyIndex)BodyCatalog.bodyNames.IndexOf(name);
            b.healthComponent = go.AddComponent<HealthComponent>();
            b.characterMotor = go.AddComponent<CharacterMotor>();
            b.inventory = go.AddComponent<Inventory>();
            b.teamComponent = go.AddComponent<TeamComponent>();
            b.modelLocator = go.AddComponent<ModelLocator>();
            var model = new GameObject("mdl" + name);
            model.AddComponent<FootstepHandler>();
            b.modelLocator.modelTransform = model.transform;
            b.skillLocator = go.AddComponent<SkillLocator>();
            foreach (var m in new[] { "Body", "Weapon" })
            {
                var esm = go.AddComponent<EntityStateMachine>();
                esm.customName = m;
                esm.commonComponents.characterBody = b;
                Machines[m] = esm;
            }
            foreach (var slot in new[] { "primary", "secondary", "utility", "special" })
            {
                var s = go.AddComponent<GenericSkill>();
                s.stateMachine = Machines[slot == "utility" ? "Body" : "Weapon"];
                Skills[slot] = s;
            }
            b.skillLocator.primary = Skills["primary"]; b.skillLocator.secondary = Skills["secondary"];
            b.skillLocator.utility = Skills["utility"]; b.skillLocator.special = Skills["special"];
            Machines["Body"].SetState(States.New("EntityStates.GenericCharacterMain"));
            User.cachedBody = Body = b;
            return b;
        }
    }

    public static partial class Scenario
    {
        // survivor NAME: a new local body (CommandoBody, HuntressBody, ...).
        public static void Survivor(string[] a) => Host.MakeBody(a[0]);

        // skill SLOT STATE [stock N]: the skill's activation state and stock (with none it cools down).
        public static void Skill(string[] a)
        {
            var s = Host.Skills[a[0]];
            s.activationState = new SerializableEntityStateType(States.Get(a[1]));
            for (int i = 2; i + 1 < a.Length; i += 2)
            {
                if (a[i] == "stock") s.stock = int.Parse(a[i + 1]);
            }
        }

        // execute SLOT: the game executes the skill (its activation state enters its machine).
        public static void Execute(string[] a) => Host.Skills[a[0]].OnExecute();

        // state MACHINE STATE [duration]: the machine enters a state, by its full name.
        public static void State(string[] a) => Host.Machines[a[0]].SetState(States.New(a[1], a.Length > 2 ? F(a[2]) : 0f));

        // nobody: the local body is gone, as in the game's menus.
        public static void Nobody(string[] a)
        {
            if (Host.Body) UnityEngine.Object.Destroy(Host.Body.gameObject);
            Host.User.cachedBody = Host.Body = null;
        }

        // stage NAME [order]: the game loads the stage's scene (the active scene changes), then the
        // stage starts.
        static UnityEngine.SceneManagement.Scene scene;
        public static void Stage(string[] a)
        {
            var next = new UnityEngine.SceneManagement.Scene { name = a[0] };
            UnityEngine.SceneManagement.SceneManager.Change(scene, next);
            scene = next;
            var st = new GameObject("Stage").AddComponent<RoR2.Stage>();
            st.sceneDef = new SceneDef { baseSceneName = a[0], stageOrder = a.Length > 1 ? int.Parse(a[1]) : 0 };
            RoR2.Stage.Begin(st);
        }

        // exit NAME [order]: the stage's exit (its portal) begins, towards the stage of that name.
        public static void Exit(string[] a)
        {
            var exit = new GameObject("SceneExit").AddComponent<SceneExitController>();
            exit.destinationScene = new SceneDef { baseSceneName = a[0], stageOrder = a.Length > 1 ? int.Parse(a[1]) : 0 };
            exit.Begin();
        }
    }
}
