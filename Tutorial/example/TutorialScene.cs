using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VRTK;

/// <summary>
/// The objects the tutorial's scene holds, with the public fields of the scripts wired as the scene
/// would wire them. Art is left out and every voice line is a silent clip of ClipLength seconds.
/// </summary>
public class TutorialScene
{
    /// <summary>
    /// Every voice line is this long; at 44100 Hz mono that is 132300 samples.
    /// </summary>
    public const float ClipLength = 3f;

    public class Hand
    {
        public GameObject root, model, alias;
        public VRTK_ControllerEvents events;
        public VRTK_ControllerActions actions;
        public VRTK_InteractTouch touch;
        public VRTK_InteractGrab grab;
    }

    public GameObject playArea;
    public Camera playerCamera;
    public VRTK_HeightAdjustTeleport teleporter;
    public Hand left, right;

    public Animator treeAnimator;
    public AudioSource treeAudio;
    public SkinnedMeshRenderer treeTrunk;

    public SkyManager sky;
    public TutorialManager manager;
    public TutorialStage_Intro intro;
    public TutorialStage_Teleport teleport;
    public TutorialStage_Gloves gloves;
    public TutorialStage_WateringCan wateringCanStage;

    public Gloves leftGlove, rightGlove;
    public VRTK_InteractableObject ball, rake, spade, canInteractable, doorHandle;
    public WateringCan can;
    public Beanstalk beanstalk;

    /// <summary>The stage each voice line belongs to, by clip.</summary>
    public readonly Dictionary<AudioClip, string> lineStages = new Dictionary<AudioClip, string>();

    public static TutorialScene Build()
    {
        // Done before any object is made.
        EngineLoop.Reset();
        var s = new TutorialScene();

        s.playArea = new GameObject("[CameraRig]");
        s.teleporter = s.playArea.AddComponent<VRTK_HeightAdjustTeleport>();
        // Kept off until the teleport stage enables it through enableScriptsForStage.
        s.teleporter.enabled = false;
        var eye = Child(s.playArea, "Camera (eye)");
        // Eye height 1.7 m.
        eye.transform.localPosition = new Vector3(0, 1.7f, 0);
        s.playerCamera = eye.AddComponent<Camera>();
        // Lets the player turn with the Mouse X axis.
        eye.AddComponent<MouseLook>();
        s.left = MakeHand(s.playArea, "left");
        s.right = MakeHand(s.playArea, "right");

        // The tree stands behind the player at the start.
        var tree = new GameObject("Tree");
        // At z = -3, behind the camera, which looks along +z at the start.
        tree.transform.position = new Vector3(0, 0, -3);
        s.treeAnimator = tree.AddComponent<Animator>();
        s.treeAudio = tree.AddComponent<AudioSource>();
        // A second source passed to the stages as treeAmbient, separate from treeAudio, which the
        // Player watches for voice lines.
        var ambient = tree.AddComponent<AudioSource>();
        s.treeTrunk = Child(tree, "Trunk").AddComponent<SkinnedMeshRenderer>();
        s.treeTrunk.transform.localPosition = new Vector3(0, 1.5f, 0);

        s.sky = new GameObject("Sky").AddComponent<SkyManager>();
        s.sky.skyDome = Child(s.sky.gameObject, "SkyDome").AddComponent<MeshRenderer>();
        s.sky.stars = Child(s.sky.gameObject, "Stars").AddComponent<MeshRenderer>();
        s.sky.moon = Child(s.sky.gameObject, "Moon").transform;
        s.sky.sun = Child(s.sky.gameObject, "Sun").transform;
        s.sky.sunLight = Child(s.sky.gameObject, "Sun Light").AddComponent<Light>();
        // By day the sun sits at y = 60 and the moon at -50; by night they swap.
        s.sky.dayPosMoon = new Vector3(0, -50, 100);
        s.sky.nightPosMoon = new Vector3(0, 60, 100);
        s.sky.dayPosSun = new Vector3(0, 60, 100);
        s.sky.nightPosSun = new Vector3(0, -50, 100);
        s.sky.dayIntensity = 1f;
        s.sky.nightIntensity = 0.1f;
        s.sky.dayRotation = new Vector3(50, 30, 0);
        s.sky.sunDownRotation = new Vector3(0, 30, 0);
        s.sky.nightRotation = new Vector3(-50, 30, 0);
        s.sky.dayShadowStrength = 1f;
        s.sky.nightShadowStrength = 0.2f;
        // The Player tells day from night by comparing the ambient light exactly with these two
        // colours.
        s.sky.dayAmbientColor = new Color(0.8f, 0.8f, 0.8f);
        s.sky.nightAmbientColor = new Color(0.1f, 0.1f, 0.25f);
        s.sky.daySkyboxColor = new Color(0.4f, 0.6f, 0.3f);
        s.sky.nightSkyboxColor = new Color(0.05f, 0.05f, 0.1f);

        s.manager = new GameObject("TutorialManager").AddComponent<TutorialManager>();
        // The guide lights start inactive.
        s.manager.gloveLight = Inactive("GloveLight").AddComponent<Light>();
        s.manager.dirtLight = Inactive("DirtLight").AddComponent<Light>();
        s.manager.canLight = Inactive("CanLight").AddComponent<Light>();
        s.manager.skyManager = s.sky;
        s.manager.treeAnimator = s.treeAnimator;

        s.intro = Stage<TutorialStage_Intro>(s, ambient);
        s.teleport = Stage<TutorialStage_Teleport>(s, ambient);
        s.gloves = Stage<TutorialStage_Gloves>(s, ambient);
        s.wateringCanStage = Stage<TutorialStage_WateringCan>(s, ambient);
        // The stages run in this order.
        s.manager.tutorials = new List<TutorialStageBase> { s.intro, s.teleport, s.gloves, s.wateringCanStage };

        // Intro: the controller model that shows the buttons, hidden until the controllers line.
        var reference = Inactive("ControllerReference");
        s.intro.playerCamera = s.playerCamera;
        s.intro.treeTrunkMesh = s.treeTrunk;
        s.intro.controllerReference = reference;
        s.intro.touchpad = Child(reference, "Touchpad").AddComponent<MeshRenderer>();
        s.intro.menuButton = Child(reference, "MenuButton").AddComponent<MeshRenderer>();
        s.intro.gripButtons.Add(Child(reference, "LeftGrip").AddComponent<MeshRenderer>());
        s.intro.gripButtons.Add(Child(reference, "RightGrip").AddComponent<MeshRenderer>());
        s.intro.triggerButton = Child(reference, "Trigger").AddComponent<MeshRenderer>();
        s.intro.systemButton = Child(reference, "SystemButton").AddComponent<MeshRenderer>();
        s.intro.controllerActionsLeft = s.left.actions;
        s.intro.controllerActionsRight = s.right.actions;
        s.intro.highlightColor = new Color(1f, 0.8f, 0.2f);
        s.intro.rotShowTrigger = new Vector3(-60, 0, 0);
        // Rotations used to turn the reference model to show the trigger and the grips.
        s.intro.rotShowGrips = new Vector3(0, 0, 90);
        // Nothing is grabbed before the gloves are on.
        s.intro.disableScriptsForStage.Add(s.left.grab);
        s.intro.disableScriptsForStage.Add(s.right.grab);

        s.teleport.teleporter = s.teleporter;
        s.teleport.enableScriptsForStage.Add(s.teleporter);

        // Gloves: the hand prefab, the gloves on the bench, the ball, a rake and a spade.
        var prefabs = Inactive("Prefabs");
        // The prefab stays inactive under its inactive parent. Its name must stay "GlovedHand",
        // since the Player looks for "GlovedHand(Clone)".
        var handPrefab = Child(prefabs, "GlovedHand");
        var handAnimations = handPrefab.AddComponent<handanimations>();
        handAnimations.Anim = handPrefab.AddComponent<Animator>();
        var gloved = handPrefab.AddComponent<GlovedController>();
        gloved.HandAnimations = handAnimations;
        gloved.modelContainer = Child(handPrefab, "HandModel");
        gloved.attachPoint = Child(handPrefab, "AttachPoint").AddComponent<Rigidbody>();
        // Kinematic, so the attach point follows the hand rather than physics.
        gloved.attachPoint.isKinematic = true;
        gloved.fistCollider = Child(handPrefab, "Fist").AddComponent<Collider>();
        // Off until the hand makes a fist.
        gloved.fistCollider.enabled = false;
        s.leftGlove = MakeGlove("LeftGlove", handPrefab);
        s.rightGlove = MakeGlove("RightGlove", handPrefab);
        s.gloves.leftGlove = s.leftGlove;
        s.gloves.rightGlove = s.rightGlove;
        s.gloves.enableObjectsForStage.Add(s.leftGlove.gameObject);
        s.gloves.enableObjectsForStage.Add(s.rightGlove.gameObject);
        s.ball = Pickup("RedBall", new Vector3(1, 1, 1));
        s.rake = Pickup("Rake", new Vector3(1.5f, 1, 1));
        s.spade = Pickup("Spade", new Vector3(2, 1, 1));
        s.gloves.ballInteractable = s.ball;
        s.gloves.rakesAndSpades.Add(s.rake);
        s.gloves.rakesAndSpades.Add(s.spade);
        s.gloves.leftGrab = s.left.grab;
        s.gloves.rightGrab = s.right.grab;
        s.gloves.gloveArrow = Inactive("GloveArrow");
        s.gloves.ballArrow = Inactive("BallArrow");
        s.gloves.rakeArrow = Inactive("RakeArrow");

        // Watering can: three emitters on the spout, the beanstalk under its dirt mound, the door.
        s.beanstalk = new GameObject("Beanstalk").AddComponent<Beanstalk>();
        // The beanstalk starts below ground at y = -1; its top rises to -0.5, 0.5 and 12 as it
        // grows small, medium and giant.
        s.beanstalk.transform.position = new Vector3(0, -1, 2);
        s.beanstalk.smallEndY = -0.5f;
        s.beanstalk.mediumEndY = 0.5f;
        s.beanstalk.giantEndY = 12f;
        s.beanstalk.dirtMound = new GameObject("DirtMound");
        s.beanstalk.quakeSound = s.beanstalk.gameObject.AddComponent<AudioSource>();
        // The quake clip plays on the beanstalk's own source, not treeAudio, so it needs no stage
        // entry.
        s.beanstalk.quakeSound.clip = Clip("quake");
        s.canInteractable = Pickup("WateringCan", new Vector3(1, 1, 2));
        // The can is used through StartUsing rather than grabbed.
        s.canInteractable.isGrabbable = false;
        s.can = s.canInteractable.gameObject.AddComponent<WateringCan>();
        s.can.beanstalk = s.beanstalk;
        s.can.interactable = s.canInteractable;
        s.can.gaugeNeedle = Child(s.can.gameObject, "GaugeNeedle");
        s.can.waterEmitter = Emitter(s.can, "Water");
        s.can.fertilizerEmitter = Emitter(s.can, "Fertilizer");
        s.can.fastgrowEmitter = Emitter(s.can, "FastGrow");
        s.doorHandle = new GameObject("DoorHandle").AddComponent<VRTK_InteractableObject>();
        s.doorHandle.isGrabbable = false;
        // The door handle stays off until its stage enables it.
        s.doorHandle.enabled = false;
        s.wateringCanStage.wateringCan = s.can;
        s.wateringCanStage.wateringCanInteractable = s.canInteractable;
        s.wateringCanStage.doorHandleInteractable = s.doorHandle;
        s.wateringCanStage.beanstalk = s.beanstalk;
        // Set by reflection; each name must match a public field of TutorialStage_WateringCan
        // exactly, or GetField returns null and SetValue throws.
        foreach (var arrow in new[] { "canArrow", "dirtArrow", "waterArrow", "fertilizerArrow", "fastGrowArrow", "doorArrow" })
            typeof(TutorialStage_WateringCan).GetField(arrow).SetValue(s.wateringCanStage, Inactive(arrow));

        // Every voice line of every stage is a silent clip named after its field.
        foreach (var stage in s.manager.tutorials)
            foreach (var field in stage.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(AudioClip)))
            {
                var clip = Clip(field.Name);
                field.SetValue(stage, clip);
                s.lineStages[clip] = stage.GetType().Name.Replace("TutorialStage_", "");
            }
        return s;
    }

    /// <summary>
    /// 3 s × 44100 gives 132300 samples, mono and not streamed; the samples are never written, so
    /// the clip is silent.
    /// </summary>
    static AudioClip Clip(string name) => AudioClip.Create(name, (int)(ClipLength * 44100), 1, 44100, false);

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.parent = parent.transform;
        return go;
    }

    static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    /// <summary>A controller: the render model and the script alias that holds the VRTK scripts.</summary>
    static Hand MakeHand(GameObject playArea, string side)
    {
        var h = new Hand { root = Child(playArea, $"Controller ({side})") };
        // Left at x = -0.3, right at 0.3, both 1 m up and 0.3 m ahead.
        h.root.transform.localPosition = new Vector3(side == "left" ? -0.3f : 0.3f, 1, 0.3f);
        h.model = Child(h.root, "Model");
        // The alias name differs by side; it holds the VRTK scripts.
        h.alias = Child(h.root, side == "left" ? "LeftController" : "RightController");
        Child(h.alias, "VRTK_ControllerCollidersContainer");
        h.events = h.alias.AddComponent<VRTK_ControllerEvents>();
        h.actions = h.alias.AddComponent<VRTK_ControllerActions>();
        h.touch = h.alias.AddComponent<VRTK_InteractTouch>();
        h.grab = h.alias.AddComponent<VRTK_InteractGrab>();
        return h;
    }

    static T Stage<T>(TutorialScene s, AudioSource ambient) where T : TutorialStageBase, new()
    {
        var stage = new GameObject(typeof(T).Name).AddComponent<T>();
        stage.leftControllerEvents = s.left.events;
        stage.rightControllerEvents = s.right.events;
        stage.treeAudio = s.treeAudio;
        stage.treeAmbient = ambient;
        stage.treeAnimation = s.treeAnimator;
        stage.tutorialManager = s.manager;
        return stage;
    }

    static Gloves MakeGlove(string name, GameObject handPrefab)
    {
        // Each glove starts inactive; the gloves stage enables it.
        var go = Inactive(name);
        var glove = go.AddComponent<Gloves>();
        glove.interactable = go.AddComponent<VRTK_InteractableObject>();
        glove.interactable.isGrabbable = false;
        glove.handPrefab = handPrefab;
        glove.renderModelPosition = new Vector3(0, 0, -0.05f);
        return glove;
    }

    /// <summary>A grabbable object on its stand; dropped, it falls.</summary>
    static VRTK_InteractableObject Pickup(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        // Kinematic on its stand; DisableKinematicOnDrop lets it fall once dropped.
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<DisableKinematicOnDrop>();
        return go.AddComponent<VRTK_InteractableObject>();
    }

    static ParticleSystem Emitter(WateringCan can, string name)
    {
        var go = Child(can.gameObject, name);
        go.AddComponent<WateringCanEmitter>().wateringCan = can;
        return go.AddComponent<ParticleSystem>();
    }
}
