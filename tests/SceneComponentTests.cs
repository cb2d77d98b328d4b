/*
 * Boots the init scene, then runs a hand-built scene through the engine loop to check several
 * scene helpers: the layer numbers read at boot, a shadow projected onto ground, a visual that
 * follows a rigidbody, a label that faces the camera, an image fade, props restored to their saved
 * poses, and a material fade controller. A second test builds a career cup whose tracks carry show
 * positions. It checks that an arrow under a car model appears only for the player's car on the
 * right track. The constructor zeroes the static layer fields so each test starts from the same
 * values.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class SceneComponentTests : EngineTest
{
    public SceneComponentTests()
    {
        // The layer fields are static and outlive a test. Setting all three to 0 means the
        // inequality check after boot can only pass if boot has assigned real layers.
        LayerHelper.groundLayer = LayerHelper.groundMeshLayer = LayerHelper.playerLayer = 0;
    }

    [Fact]
    public void BootReadsTheLayersAndSceneHelpersFadeSmoothShadowFaceAndRestore()
    {
        InitScene.Register();
        InitScene.Load();
        EngineLoop.Step();
        // Waits up to 3 seconds for the init scene to unload. The layer checks below rely on the
        // start-up work it does having run.
        Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("init").isLoaded, 3f));
        Assert.Equal(LayerMask.NameToLayer("Ground"), LayerHelper.groundLayer);
        // GetMask must combine the bits of both layers into one mask equal to the engine's own
        // mask for the two layer names.
        Assert.Equal(LayerMask.GetMask("Ground", "GroundMesh"), (int)LayerHelper.GetMask(LayerHelper.groundLayer, LayerHelper.groundMeshLayer));
        Assert.NotEqual(LayerHelper.groundLayer, LayerHelper.playerLayer);

        var ground = new GameObject("Ground", typeof(BoxCollider));
        ground.layer = LayerHelper.groundLayer;
        ground.GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        // The box is 1 unit tall and centred at y = -0.5, so its top face, where the shadow should
        // land, is the plane y = 0.
        ground.transform.position = Vector3.down * 0.5f;
        var body = new GameObject("Body", typeof(Rigidbody), typeof(MeshRenderer));
        body.transform.position = new Vector3(3f, 10f, 0f);
        var shadow = new GameObject("Shadow").AddComponent<SimpleShadow>();
        // The shadow starts as a child of the falling body. After the run it is expected to have
        // detached itself, leaving its parent null.
        shadow.transform.SetParent(body.transform, false);
        shadow.caster = body.transform;
        shadow.mask = LayerHelper.GetMask(LayerHelper.groundLayer);
        var smooth = new GameObject("Smooth").AddComponent<InterpolateController>();
        smooth.transform.SetParent(body.transform, false);
        smooth.rigidbody = true;
        var camera = new GameObject("Camera", typeof(Camera));
        camera.tag = "MainCamera";
        camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var label = new GameObject("Label").AddComponent<FaceCamera>();
        var props = new GameObject("Props").AddComponent<DynamicObjects>();
        var crate = new GameObject("Crate").transform;
        crate.SetParent(props.transform, false);
        // The props object is cloned after the crate is parented. The clone's own crate child is
        // the one moved and restored below, and it starts at local zero.
        props = Object.Instantiate(props.gameObject).GetComponent<DynamicObjects>();
        crate = props.transform.GetChild(0);
        var fade = new GameObject("Fade", typeof(Image)).AddComponent<FadeHelper>();

        // Half a second of free fall under default gravity drops the body from y = 10 by about
        // 1.2, leaving it below 9. By then the fade is expected to be partway done.
        EngineLoop.RunFor(0.5f);
        Assert.Null(shadow.transform.parent);
        // The shadow is expected at the body's x and z, 0.2 above the ground plane, facing
        // straight down.
        Assert.True(shadow.transform.position == new Vector3(3f, 0.2f, 0f) && shadow.transform.forward == Vector3.down);
        // The visual lies between the last two physics poses, short of the newer one.
        float y = body.transform.position.y, before = y - body.GetComponent<Rigidbody>().velocity.y * Time.fixedDeltaTime;
        // before steps the current y back by one fixed step at the current velocity. Because the
        // body falls, the smoothed child must sit above the current pose but no higher than that
        // earlier pose, with 1e-4 allowed for float error.
        Assert.True(y < 9f && smooth.transform.position.y > y && smooth.transform.position.y <= before + 1e-4f);
        Assert.True(camera.transform.forward == label.transform.forward);
        // The fade must be partway at 0.5 s and fully transparent by 1.1 s in total.
        Assert.InRange(fade.GetComponent<Image>().color.a, 0.3f, 0.7f);
        EngineLoop.RunFor(0.6f);
        Assert.Equal(0f, fade.GetComponent<Image>().color.a);

        crate.position = new Vector3(5f, 5f, 5f);
        // The crate was created at local zero inside props, so restoring moves it from (5, 5, 5)
        // back to the origin.
        props.RestoreObjects();
        Assert.Equal(Vector3.zero, crate.position);

        var mood = new GameObject("Mood").AddComponent<FadeController>();
        mood.propMaterial = new Material(Shader.Find("Standard"));
        mood.bgMaterial = new Material(Shader.Find("Standard"));
        // SetFade is expected to write white into the prop material's _Fade colour.
        mood.SetFade();
        Assert.Equal(Color.white, mood.propMaterial.GetColor("_Fade"));
        Object.DestroyImmediate(mood.gameObject);
        // After the controller is destroyed, the background material's _Fade is expected to read
        // all-zero, transparent black.
        Assert.Equal(new Color(0, 0, 0, 0), mood.bgMaterial.GetColor("_Fade"));
    }

    [Theory]
    [InlineData(0, ArcadeCarController.CarType.PLAYER, false)]
    [InlineData(1, ArcadeCarController.CarType.PLAYER, true)]
    [InlineData(1, ArcadeCarController.CarType.BOT, false)]
    public void CareerArrowShowsOnThePlayersCarOnTheFirstThreeTracksByPosition(int track, ArcadeCarController.CarType type, bool shown)
    {
        // The arrow follows the tracks' career positions (3, 0, 1), not their list indices.
        var cup = ScriptableObject.CreateInstance<CupDef>();
        // Tracks are added in list order with show positions 3, 0, 1. Track index 1 therefore has
        // position 0 and is shown. Track index 0 has position 3, which is outside the first three
        // positions, so it is hidden.
        foreach (int position in new[] { 3, 0, 1 })
        {
            cup.tracks.Add(ScriptableObject.CreateInstance<TrackDef>());
            cup.showPosition.Add(position);
        }
        var levels = new GameObject("Levels");
        // The object stays inactive while the cup is assigned, so LevelManager wakes with
        // careerCup already set.
        levels.SetActive(false);
        levels.AddComponent<LevelManager>().careerCup = cup;
        levels.SetActive(true);
        // currentCupTrack is static and set by reflection. The finally block clears it so it does
        // not carry into other tests.
        typeof(GameManager).GetProperty("currentCupTrack").SetValue(null, cup.tracks[track]);
        try
        {
            GameObject prefab = RaceTrack.CarPrefab("Car");
            prefab.GetComponent<ArcadeCarController>().carType = type;
            var holder = new GameObject("Holder").transform;
            holder.SetParent(prefab.transform.Find("Model"), false);
            var arrow = new GameObject("Arrow");
            arrow.transform.SetParent(holder, false);
            arrow.AddComponent<ShowOrHideArraw>();
            // The arrow sits two levels under Model, matching the GetChild(0).GetChild(0) path
            // read back below. One Step lets the clone's components start.
            GameObject car = Object.Instantiate(prefab);
            EngineLoop.Step();
            Assert.Equal(shown, car.transform.Find("Model").GetChild(0).GetChild(0).gameObject.activeSelf);
        }
        finally
        {
            typeof(GameManager).GetProperty("currentCupTrack").SetValue(null, null);
        }
    }
}
