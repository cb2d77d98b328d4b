/*
 * Records a car's rigidbody pose at a fixed sample interval during a race and plays such a list
 * back on a ghost car, interpolating between samples. Static race events drive the flow: race
 * start clears recording or starts playback, reset returns the ghost to spawn, and the tracked car
 * finishing stops it. When playback runs out of samples, the ghost is handed to AI control.
 * GetBytes and GetPositions share one count-prefixed binary layout that LoadData consumes. In
 * racing league races, raw bytes from the local car are also cached at a rate taken from
 * PriviFenSDKUtils.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GhostRecorder : MonoBehaviour
{
    public enum GhostMode
    {
        None,
        Record,
        Playback
    }

    /// <summary>
    /// Accumulated fixed time toward the next raw race data sample in AddPlayerRunData.
    /// </summary>
    private float raceDataTimer;


    /// <summary>
    /// Seconds between raw race data samples. OnRaceStart replaces this default with a value
    /// derived from the cached displacement rate.
    /// </summary>
    public float SendRate = 1.0f / 15.0f;

    public GhostMode mode;

    private bool started = false;
    private ArcadeCarController car;
    private bool finished = false;
    public bool viewOnly = false;

    private List<byte> cacheRaceData = new List<byte>(); 
    private float alphaMultiplier = 0.3f;

    /// <summary>
    /// A negative value marks frameTime as not yet set, so Awake picks a value only when none
    /// exists; LoadData overwrites it with the recorded interval.
    /// </summary>
    private float frameTime = -1.0f;
    private float raceTimer = 0;

    /// <summary>
    /// skipCount is how many fixed steps are skipped between recorded samples, and skipCounter
    /// counts them.
    /// </summary>
    private int skipCount = 0;
    private int skipCounter = 0;

    //crown ghost is a special ghost for crown races, it should not delay the player who is in 1st
    //if that is the case we store the race time and then after 13s or so, we show the track ghost
    //and start to increase the alpa over some time,
    //if another player surpasses the player in the first place then the ghost will go through and won't delay that other
    //player, giving the player in 1st a chance to win again
    private float crownGhostShowTime = 13;
    private float crownGhostTimer = 0;
    private bool crownGhostEnabled = false;
    /// <summary>
    /// Alpha multiplier after playback finishes; LateUpdate lowers it by one per second.
    /// </summary>
    private float finishFade = 1.0f;

    public List<Position> positionData { get; private set; }

    private float debugTimer = 0;

    /// <summary>
    /// Only acts when this recorder is attached to the local player's car. Subtracting SendRate
    /// instead of zeroing carries the leftover time. For example, with a 0.02 s step and SendRate
    /// 1/15, samples land after 4 steps, then after 3, which keeps the average rate.
    /// </summary>
    private void AddPlayerRunData()
    {
        if (MyPlayer.Me.Car != null && MyPlayer.Me.Car == car)
        {
            raceDataTimer += Time.fixedDeltaTime;
            if (raceDataTimer >= SendRate)
            {
                raceDataTimer -= SendRate;
                byte[] writeData = MyPlayer.Me.Car.multiplayerCar.GetWriteData();

                for (int i = 0; i < writeData.Length; i++)
                {
                    cacheRaceData.Add(writeData[i]);
                }
            }
        }

        return;
    }

    void writeDataToLocal()
    {
        if (MyPlayer.Me.Car != null && MyPlayer.Me.Car == car)
        {
        }
    }

    /// <summary>
    /// In a cup, one sample is kept every 4 fixed steps, with three skipped between them, so
    /// frameTime is 4 × fixedDeltaTime (0.08 s at a 0.02 s step). Otherwise every step is recorded.
    /// </summary>
    void Awake()
    {
        if (frameTime < 0)
        {
            //let faster ghost records more data in cup to avoid space and time wasting at the cost of low interpolation precision,
            //but enough precision for the ghost
            if (GameManager.currentCupTrack != null)
            {
                frameTime = Time.fixedDeltaTime * 4;
                skipCount = 3;
            }
            else
            {
                skipCount = 0;
                frameTime = Time.fixedDeltaTime;
            }
        }

        positionData = new List<Position>();
        cacheRaceData = new List<byte>();
        car = GetComponent<ArcadeCarController>();
        // These static subscriptions are removed in OnDestroy, so destroyed ghosts stop receiving
        // race events.
        Race.OnRaceStart += OnRaceStart;
        Race.OnPlayerFinished += OnPlayerFinished;
        Race.OnResetGame += OnRaceReset;
        SkinAtlasRenderer.OnUpdateUVs += OnUpdateUV;
    }

    void Start()
    {
        // Only the player's own car switches itself to recording, in time trials or cup races, and
        // only if nothing set a mode earlier, such as LoadData choosing Playback.
        if((mode == GhostRecorder.GhostMode.None) && (car == GameManager.Instance.PlayerCar))
        {
            if((GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL) || (GameManager.currentCupTrack != null))
            {
                mode = GhostRecorder.GhostMode.Record;
            }
        }
    }

    public float GetFrameTime()
    {
        return frameTime;
    }

    void LateUpdate()
    {
        if (!viewOnly && GameManager.Instance.PlayerCar != null && mode == GhostRecorder.GhostMode.Playback && car != null)
        {
            var dif = car.transform.position - GameManager.Instance.PlayerCar.transform.position;
            // Distance fade: 0 when overlapping the player, 1 at 20 units or more, 0.5 at 10
            // units.
            float alpha = Mathf.Clamp01(dif.magnitude / 20);

            var finalAlpha = 1.0f;

            //fade in the ghost if crown cup, current car is only ghost car and showRacingGhost is
            //false, which will get updated when another car gets close
            if(GameManager.currentCupTrack != null) {
                if (started && GameManager.Instance.GetPosition(GameManager.Instance.PlayerCar) == 1) {
                    crownGhostTimer += Time.deltaTime;
                    if (crownGhostTimer >= crownGhostShowTime) {
                        crownGhostEnabled = true;

                        var crownGhostFadeTime = 3.0f;
                        // Once the player has led for 13 s, the ghost fades in over 3 s. For
                        // example, a timer of 14.5 gives an alpha factor of 0.5.
                        var crownGhostFadeT = Mathf.Clamp01(((crownGhostTimer - crownGhostShowTime) / crownGhostFadeTime));

                        finalAlpha = crownGhostFadeT;
                    }
                    else {
                        finalAlpha = 0;
                    }
                }
                else {
                    // When the player is not first and the crown ghost has never been enabled, the
                    // ghost stays invisible. Once it has been enabled, it stays visible after the
                    // player loses the lead.
                    if(!crownGhostEnabled) {
                        finalAlpha = 0;
                    }
                }
            }

            if(!finished) {
                car.SetAlpha(alpha * finalAlpha);
            }
            else {
                finishFade -= Time.deltaTime;
                // After playback ends, finishFade drops by one per second, so the ghost is fully
                // faded one second after finishing.
                car.SetAlpha(alpha * finishFade);
            }
        }
    }

    void OnDestroy()
    {
        Race.OnRaceStart -= OnRaceStart;
        Race.OnPlayerFinished -= OnPlayerFinished;
        Race.OnResetGame -= OnRaceReset;
        SkinAtlasRenderer.OnUpdateUVs -= OnUpdateUV;
    }


    public void OnUpdateUV()
    {
        // Skin atlas UVs changed, so the car's materials are rebuilt to pick them up.
        car.InitMaterials();
    }

    public void OnRaceStart()
    {
        started = true;
        raceTimer = 0;

        // Recording starts from an empty list. A playback ghost has its physics and control
        // restored by StartCar.
        if(mode == GhostRecorder.GhostMode.Record)
        {
            positionData.Clear();
        }
        else if(mode == GhostRecorder.GhostMode.Playback)
        {
            car.StartCar();
        }

        //for the new record type, please use this
        cacheRaceData.Clear();
        // The rate arrives scaled by 100. For example, 1500 becomes 15 samples per second, giving
        // a SendRate of 1/15 s.
        var displacementRate = PriviFenSDKUtils.Instance.getCacheDisplacementRate()/100f;
        SendRate = 1f / displacementRate;
    }

    void OnRaceReset()
    {
        Debug.Log("ghost: on race reset");
        crownGhostTimer = 0;
        crownGhostEnabled = false;

        debugTimer = 0;

        started = false;
        finished = false;
        raceTimer = 0;

        //set ghost to starting position
        if(mode == GhostRecorder.GhostMode.Playback)
        {
            // A playback ghost returns to spawn point 0 and is reset and grounded there before the
            // next start.
            var pos = SceneReferences.Instance.GetSpawnPosition(0);
            var rot = SceneReferences.Instance.GetSpawnOrientation(0);

            transform.position = pos;
            transform.rotation = rot;

            car.Reset();
            car.SetCarPositionRaycast(transform.position);

            //disable gravity otherwise it will fall after control switch,
            //this will be resetted in StartCar()
            car.carRigidBody.useGravity = false;
        }
    }

    /// <summary>
    /// Recursively moves this object and all descendants from the player layer to the ghost layer;
    /// objects on any other layer keep their layer.
    /// </summary>
    private void SetLayer(GameObject go)
    {
        if(go.layer == LayerHelper.playerLayer)
        {
            go.layer = LayerHelper.ghostLayer;
        }

        foreach(Transform child in go.transform)
        {
            SetLayer(child.gameObject);
        }
    }

    /// <summary>
    /// The data must start with a 4-byte sample count. fixedFrameTime must be the interval the data
    /// was recorded at, because playback maps race time to sample index with it.
    /// </summary>
    public void LoadData(byte[] ghostData, float fixedFrameTime)
    {
        this.frameTime = fixedFrameTime;

        gameObject.name = "Ghost";
        if(ghostData != null && ghostData.Length >= 4)
        {
            int byteOffset = 0;
            positionData = GetPositions(ghostData, ref byteOffset);
            if(positionData.Count > 0)
            {
                Debug.Log("loaded ghost: dt: " + fixedFrameTime + " count: " + positionData.Count + " length: " + (fixedFrameTime * positionData.Count));

                mode = GhostRecorder.GhostMode.Playback;

                SetLayer(gameObject);

                // Input is disabled so only UpdateGhost drives the car during playback.
                car.input.enabled = false;

                car.InitMaterials();

                // UpdateGhost reads the next position too, so a lone position is not placed.
                if(positionData.Count > 1)
                    UpdateGhost(0, 0);
            }
            else
            {
                Debug.LogError("Position data count: " + positionData.Count);
            }
        }
        else
        {
            Debug.LogError("ghostdata is null or length is less than 4");
        }
    }

    private void OnPlayerFinished(ArcadeCarController car, float totalTime)
    {
        // Every recorder receives this event, so the check limits the response to the car that
        // finished. The logs compare race time, fixed-time ticks counted while recording, and
        // samples × frameTime.
        if(this.car == car)
        {
            Debug.Log("ghost: on player finished");
            Debug.Log("<color=red>totalTime: " + totalTime + "</color>");
            Debug.Log("<color=green>ghost time: " + debugTimer + "</color>");
            Debug.Log("<color=white>ghost time (from data): " + (positionData.Count * frameTime) + "</color>");
            started = false;
            writeDataToLocal();
        }
    }

    void OnGhostFinished()
    {
        Debug.Log("on ghost finished");

        finished = true;

        finishFade = 1.0f;

        // Playback has ended, so control returns to the car: input and AI take over, and the
        // interpolation follower is re-enabled so the visual mesh tracks the physics body.
        car.input.enabled = true;
        car.SwitchToAI();
        car.interpolateRoot.GetComponent<InterpolateController>().enabled = true;



        if(GameManager.GlobalSettings.Ghosts == null)
        {
            for(int i = 0; i < car.tires.Count; ++i)
            {
                car.tires[i].enabled = true;
            }

            //go back to menu here if ghost view mode
            if(GameManager.Instance.Settings.GhostViewMode)
            {
                // Invoke finds the method by its name string, so renaming BackToMenu breaks this
                // delayed return.
                Invoke("BackToMenu", 2.0f);
            }
        }
    }

    private void BackToMenu()
    {
        SceneManager.LoadScene(Singleton.mainmenuScene);
    }

    /// <summary>
    /// Needs index + 1 &lt; positionData.Count. The position is lerped and the rotation slerped by
    /// t between the two samples. Velocity is set to the step between samples per frameTime, so
    /// physics and tires see the ghost moving.
    /// </summary>
    public void UpdateGhost(int index, float t)
    {
        Position pos1 = positionData[index];
        Position pos2 = positionData[index + 1];

        car.carRigidBody.position = Vector3.Lerp(pos1.pos, pos2.pos, t);
        car.carRigidBody.rotation = Quaternion.Slerp(pos1.rot, pos2.rot, t);
        car.carRigidBody.velocity = (pos2.pos - pos1.pos) / frameTime;
        if(car.IsVisible() && !car.IsAlphaHidden())
        {
            // The visual tire updates run only while the car is visible and not alpha-hidden, and
            // they expect at least four tires.
            for(int i = 0; i < 4; ++i)
            {
                car.tires[i].DoGhostTireUpdate();
            }
        }

        // Boost and drift are not interpolated; they come from the earlier sample.
        car.SetBoost(pos1.boost);
        car.SetDrift(pos1.drift);
    }

    private void FixedUpdate()
    {
        // Raw racing league data is gathered before the mode check, so it also runs with mode
        // None. A rate of zero or less returns from the whole step, which also skips playback and
        // recording.
        if(GameManager.Instance.Settings.raceType == GameManager.RaceType.RACINGLEAGUE){
            if(PriviFenSDKUtils.Instance.getCacheDisplacementRate() <= 0)
            {
                return;
            }

            if(started && !finished)
            {
                AddPlayerRunData();
            }
        }

        if(mode == GhostRecorder.GhostMode.None)
        {
            return;
        }

        if(started && !finished && mode == GhostRecorder.GhostMode.Playback)
        {
            raceTimer += Time.fixedDeltaTime;
            // Race time picks the sample pair and the fraction between them. For example, with
            // frameTime 0.08 and raceTimer 0.26, index is 3 and t is (0.26 − 0.24) / 0.08 = 0.25.
            int index = (int)(raceTimer / frameTime);
            float t = (raceTimer - index * frameTime) / frameTime;

            if(positionData.Count > index + 1)
            {
                UpdateGhost(index, t);
            }
            else if(positionData.Count > 0)
            {
                OnGhostFinished();
            }
        }

        if(started && !finished && mode == GhostRecorder.GhostMode.Record)
        {
            debugTimer += Time.fixedDeltaTime;
            // skipCounter counts up to skipCount before a sample is taken. With skipCount 3,
            // samples land on steps 4, 8, 12 and so on; with 0, every step is sampled.
            if(skipCounter >= skipCount)
            {
                skipCounter = 0;
                Position pos = new Position();
                pos.pos = car.carRigidBody.position;
                pos.rot = car.carRigidBody.rotation;
                pos.boost = car.IsBoosting();
                pos.drift = car.IsDrifting();
                positionData.Add(pos);
            }
            else
            {
                skipCounter++;
            }
        }
    }

    /// <summary>
    /// Layout: an Int32 count in BitConverter's platform byte order, then one entry per sample
    /// containing a compressed position relative to the reference that GetRelativePosition uses,
    /// plus a packed int holding Euler rotation, boost and drift. GetPositions reads this same
    /// order.
    /// </summary>
    public byte[] GetBytes()
    {
        var bytes = new List<byte>();

        var count = positionData.Count;
        bytes.AddRange(System.BitConverter.GetBytes(count));

        foreach(var data in positionData)
        {
            bytes.AddRange(MultiplayerCar.CompressedVector.Serialize(MultiplayerCar.CompressedVector.GetRelativePosition(data.pos)));
            var packed_rot = MultiplayerCar.SerializeRotation(data.rot.eulerAngles, data.boost, data.drift);
            bytes.AddRange(Utils.IntToBytes(packed_rot));
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Raw race data cached while the race is running.
    /// </summary>
    /// <returns>The race bytes.</returns>
    public byte[] GetRaceBytes()
    {
        // Copies everything AddPlayerRunData appended since the last race start.
        return cacheRaceData.ToArray();
    }

    /// <summary>
    /// Reads the count, then that many entries in GetBytes order. byteOffset is left just past the
    /// last entry, so a caller can keep reading the same buffer. BitConverter throws if the buffer
    /// is too short for the count.
    /// </summary>
    public static List<Position> GetPositions(byte[] bytes, ref int byteOffset)
    {
        var positions = new List<Position>();

        var count = System.BitConverter.ToInt32(bytes, byteOffset);
        byteOffset += 4;

        for(int i = 0; i < count; ++i)
        {
            var data = new Position();
            data.pos = MultiplayerCar.CompressedVector.GetWorldPosition(MultiplayerCar.CompressedVector.DeSerialize(bytes, ref byteOffset));
            var packed_rot = Utils.BytesToInt(bytes, ref byteOffset);
            data.rot = Quaternion.Euler(
                MultiplayerCar.DeserializeRotation(packed_rot,
                    out data.boost,
                    out data.drift)
            );
            positions.Add(data);
        }

        return positions;
    }

    public static float DeSerializeFloat(byte[] bytes, ref int i)
    {
        // Reads 4 bytes in the platform's byte order and advances the offset past them.
        float f = System.BitConverter.ToSingle(bytes, i);
        i += 4;
        return f;
    }

    public static Vector3 DeSerializeVector(byte[] bytes, ref int i)
    {
        // Components are read in x, y, z order, advancing i by 12 bytes in total.
        float x = DeSerializeFloat(bytes, ref i);
        float y = DeSerializeFloat(bytes, ref i);
        float z = DeSerializeFloat(bytes, ref i);
        return new Vector3(x, y, z);
    }

    public static Vector4 DeSerializeVector4(byte[] bytes, ref int i)
    {
        // Components are read in x, y, z, w order, 16 bytes in total.
        float x = DeSerializeFloat(bytes, ref i);
        float y = DeSerializeFloat(bytes, ref i);
        float z = DeSerializeFloat(bytes, ref i);
        float w = DeSerializeFloat(bytes, ref i);

        return new Vector4(x, y, z, w);
    }

    public static Quaternion DeSerializeQuaternion(byte[] bytes, ref int i)
    {
        // Reads the raw quaternion components in x, y, z, w order without normalizing them.
        float x = DeSerializeFloat(bytes, ref i);
        float y = DeSerializeFloat(bytes, ref i);
        float z = DeSerializeFloat(bytes, ref i);
        float w = DeSerializeFloat(bytes, ref i);

        return new Quaternion(x, y, z, w);
    }

    /// <summary>
    /// One recorded sample: rigidbody pose plus the boost and drift flags at that step.
    /// </summary>
    public class Position
    {
        public Vector3 pos;
        public Quaternion rot;
        public bool boost;
        public bool drift;
    }
}
