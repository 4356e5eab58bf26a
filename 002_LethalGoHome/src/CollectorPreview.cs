/*
 * Builds a skinned, animated model at runtime from a binary rig file and plays it with music. Load
 * reads nodes, bones, bind poses, meshes, textures and animation clips in a fixed order. It then
 * adds optional expression blend shapes and a horn curve from side files, sets up a 3D audio
 * source and starts clip 0. Update advances a clip clock, interpolates each track between
 * neighbouring keys, drives face and eye blend shapes and animates the horn morph when the state
 * or preview cycle calls for it. In preview mode the three clips play in turn; otherwise SetState
 * picks the clip and its music, and PoseThisFrame throttles pose writes by distance and
 * visibility.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalGoHome
{
    internal sealed class CollectorPreview : MonoBehaviour
    {
        /// <summary>
        /// Every transform built from the rig, in file order; bone lists and animation tracks refer
        /// to nodes by index into this array, and RigNodes exposes it.
        /// </summary>
        private Transform[] nodes;
        /// <summary>
        /// Renderer of the node named "Body"; LoadExpressions adds the three body blend shapes to
        /// its mesh.
        /// </summary>
        private SkinnedMeshRenderer faceRenderer;
        private SkinnedMeshRenderer eyesRenderer;
        /// <summary>
        /// One key list per clip index, read from the expression file; stays null when that file is
        /// absent or fails to load, which turns ApplyExpressions into a no-op.
        /// </summary>
        private ExpressionKey[][] expressions;
        private Clip[] clips;
        /// <summary>
        /// Index into both clips and music for the clip now playing.
        /// </summary>
        private int clip;
        /// <summary>
        /// Seconds since the current clip started; PlayClip resets it, and so does the switch from
        /// clip 1 to clip 2 in Update.
        /// </summary>
        private float time;
        private AudioSource audioSource;
        private AudioClip[] music;
        /// <summary>
        /// Set only by SetState; 0 and 1 pick clips 0 and 1 and any other value picks clip 2, and
        /// outside preview it also decides looping and horn motion.
        /// </summary>
        private int state;
        private Transform horn;
        private CollectorHornMorph hornMorph;
        /// <summary>
        /// Seconds since the last SetState; the horn curve and its sine fallback are sampled on
        /// this clock rather than on the clip clock.
        /// </summary>
        private float performanceTime;
        private float hornCurvePeriod;
        private float hornFactor;
        /// <summary>
        /// Flat float pairs from the horn curve file whose even entries never decrease; while null,
        /// Update falls back to a sine.
        /// </summary>
        private float[] hornCurveKeys;
        /// <summary>
        /// Static so that each crossfaded loop is built once and then shared by later instances.
        /// </summary>
        private static AudioClip emptyLoop;
        private static AudioClip fullLoop;
        /// <summary>
        /// Time.time before which throttled frames skip posing.
        /// </summary>
        private float nextPose;
        /// <summary>
        /// Filled on the first distance-checked frame and reused afterwards.
        /// </summary>
        private SkinnedMeshRenderer[] skins;
        /// <summary>
        /// Counts, across all instances, the frames on which PoseThisFrame refused a pose.
        /// </summary>
        internal static int PosesSkipped;
        /// <summary>
        /// Stays true until Load sets it from its argument; while true, Update cycles the clips and
        /// PoseThisFrame never throttles.
        /// </summary>
        private bool previewMode = true;

        /// <summary>
        /// Waits four seconds, then places a preview 1.4 units to the right of the first player
        /// spawn point, or of the elevator origin when there are no spawn points. It is parented to
        /// the elevator so that it moves with it. Stops quietly if the round or its elevator is
        /// missing, and destroys the holder when Load fails.
        /// </summary>
        internal static System.Collections.IEnumerator SpawnTest()
        {
            yield return new WaitForSeconds(4f);
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null || sr.elevatorTransform == null)
            {
                yield break;
            }
            Transform elevator = sr.elevatorTransform;
            Vector3 spawn = sr.playerSpawnPositions != null && sr.playerSpawnPositions.Length > 0
                ? sr.playerSpawnPositions[0].position : elevator.position;
            GameObject holder = new GameObject("Collector animation preview (local only)");
            holder.transform.SetParent(elevator, true);
            holder.transform.position = spawn + elevator.right * 1.4f;
            holder.transform.rotation = elevator.rotation;
            CollectorPreview preview = holder.AddComponent<CollectorPreview>();
            if (!preview.Load())
            {
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 string; a length outside 0..4096 or a short read throws,
        /// which Load's catch turns into a failed load.
        /// </summary>
        private static string Text(BinaryReader r)
        {
            int count = r.ReadInt32();
            if (count < 0 || count > 4096)
            {
                throw new InvalidDataException("Invalid rig string");
            }
            byte[] bytes = r.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        private static Vector3 Vec3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Components are read in x, y, z, w order and used as stored, without normalising.
        /// </summary>
        private static Quaternion Quat(BinaryReader r)
        {
            return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Throws on a negative count or one above max, so a corrupt count aborts the load instead
        /// of allocating a huge array.
        /// </summary>
        private static int Count(BinaryReader r, int max)
        {
            int count = r.ReadInt32();
            if (count < 0 || count > max)
            {
                throw new InvalidDataException("Invalid rig count: " + count);
            }
            return count;
        }

        /// <summary>
        /// Matrix4x4's single index runs column by column, so the file stores each bind pose in
        /// column-major order.
        /// </summary>
        private static Matrix4x4 Matrix(BinaryReader r)
        {
            Matrix4x4 value = new Matrix4x4();
            for (int i = 0; i < 16; i++)
            {
                value[i] = r.ReadSingle();
            }
            return value;
        }

        /// <summary>
        /// Reads the rig sections in file order: tag, nodes, bones, bind poses, meshes, then clips.
        /// With bodyOnly it stops after the meshes and disables the component. With preview it
        /// cycles clips instead of following SetState. Any exception is logged and returns false,
        /// but objects already created under this transform stay in place; SpawnTest destroys the
        /// holder in that case.
        /// </summary>
        internal bool Load(bool preview = true, bool bodyOnly = false)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(
                    AssetPaths.Resolve(Path.Combine("Collector", "collector.rig")))))
                {
                    // The eight-byte tag is checked before any object is created, so a wrong file
                    // leaves nothing behind.
                    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "RGHCOL01")
                    {
                        throw new InvalidDataException("Unknown Collector rig format");
                    }
                    Transform model = new GameObject("CollectorModel").transform;
                    model.SetParent(transform, false);
                    // The scale is set once on the container, so node values stay in file units.
                    model.localScale = Vector3.one * 1.25f;
                    int nodeCount = Count(r, 512);
                    nodes = new Transform[nodeCount];
                    int[] parents = new int[nodeCount];
                    // All nodes are created before any is parented, which lets a parent index
                    // point forward to a node read later.
                    for (int i = 0; i < nodeCount; i++)
                    {
                        nodes[i] = new GameObject(Text(r)).transform;
                        parents[i] = r.ReadInt32();
                        nodes[i].localPosition = Vec3(r);
                        nodes[i].localRotation = Quat(r);
                        nodes[i].localScale = Vec3(r);
                    }
                    // A negative parent attaches the node to the model root; passing false keeps
                    // the local values read from the file.
                    for (int i = 0; i < nodeCount; i++)
                    {
                        nodes[i].SetParent(parents[i] < 0 ? model : nodes[parents[i]], false);
                    }
                    // Bones are stored as node indices; the bind pose block follows separately in
                    // the same bone order.
                    int boneCount = Count(r, 256);
                    Transform[] rigBones = new Transform[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        rigBones[i] = nodes[r.ReadInt32()];
                    }
                    Matrix4x4[] bindposes = new Matrix4x4[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        bindposes[i] = Matrix(r);
                    }
                    int meshCount = Count(r, 100);
                    // The materials array keeps this order, so a mesh's material index 0, 1 or 2
                    // selects the matching texture.
                    string[] textures = { "DB0082A3.png", "DB00A19E.png", "DB00A2F8.png" };
                    Material[] materials = new Material[textures.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // LoadImage replaces the 2x2 size with the image's own and returns false
                        // on undecodable data, which aborts the load.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        texture.wrapMode = TextureWrapMode.Repeat;
                        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(
                            AssetPaths.Resolve(Path.Combine("Collector", textures[i])))))
                        {
                            throw new InvalidDataException("Invalid Collector texture");
                        }
                        Material material = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(),
                            "Collector_" + textures[i], Color.white, 0f, 0.35f);
                        // Both texture property names are set when present, so the texture reaches
                        // whichever one the base material's shader reads.
                        if (material.HasProperty("_BaseColorMap"))
                        {
                            material.SetTexture("_BaseColorMap", texture);
                        }
                        if (material.HasProperty("_MainTex"))
                        {
                            material.SetTexture("_MainTex", texture);
                        }
                        if (material.HasProperty("_DoubleSidedEnable"))
                        {
                            material.SetFloat("_DoubleSidedEnable", 1f);
                        }
                        // Has HDRP refresh the material's keywords and passes after the property
                        // edits above.
                        UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
                        materials[i] = material;
                    }
                    // Each mesh record holds, in order: owning node index, positions, UVs, four
                    // bone indices per vertex, four weights per vertex, triangle indices and a
                    // material index.
                    for (int i = 0; i < meshCount; i++)
                    {
                        int nodeIndex = r.ReadInt32();
                        int vertexCount = Count(r, 200000);
                        Vector3[] vertices = new Vector3[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            vertices[v] = Vec3(r);
                        }
                        Vector2[] uv = new Vector2[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            // V is flipped, so a stored v of 0.2 becomes 0.8.
                            uv[v] = new Vector2(r.ReadSingle(), 1f - r.ReadSingle());
                        }
                        BoneWeight[] weights = new BoneWeight[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            // All bone index blocks come before all weight blocks, so weights are
                            // filled in a second pass over the same array.
                            weights[v].boneIndex0 = r.ReadUInt16();
                            weights[v].boneIndex1 = r.ReadUInt16();
                            weights[v].boneIndex2 = r.ReadUInt16();
                            weights[v].boneIndex3 = r.ReadUInt16();
                        }
                        for (int v = 0; v < vertexCount; v++)
                        {
                            weights[v].weight0 = r.ReadSingle();
                            weights[v].weight1 = r.ReadSingle();
                            weights[v].weight2 = r.ReadSingle();
                            weights[v].weight3 = r.ReadSingle();
                        }
                        int triangleCount = Count(r, 1000000);
                        int[] triangles = new int[triangleCount];
                        for (int t = 0; t < triangleCount; t++)
                        {
                            triangles[t] = r.ReadInt32();
                        }
                        int material = r.ReadInt32();
                        Mesh mesh = new Mesh();
                        mesh.name = nodes[nodeIndex].name;
                        // 32-bit indices are used only above 65535 vertices; for example, 70000
                        // vertices get UInt32 and 60000 get UInt16.
                        mesh.indexFormat = vertexCount > 65535
                            ? UnityEngine.Rendering.IndexFormat.UInt32
                            : UnityEngine.Rendering.IndexFormat.UInt16;
                        // Vertices are assigned before triangles because Unity checks triangle
                        // indices against the current vertex count.
                        mesh.vertices = vertices;
                        mesh.uv = uv;
                        mesh.boneWeights = weights;
                        // Every mesh shares the one bone list and bind pose array, so bone indices
                        // in the weights refer to the global bone order.
                        mesh.bindposes = bindposes;
                        mesh.triangles = triangles;
                        mesh.RecalculateNormals();
                        mesh.RecalculateBounds();
                        SkinnedMeshRenderer skinned = nodes[nodeIndex].gameObject
                            .AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = mesh;
                        skinned.bones = rigBones;
                        skinned.sharedMaterial = materials[material];
                        // Renderers are picked out by node name; LoadExpressions needs both and
                        // skips expressions if either is missing.
                        if (nodes[nodeIndex].name == "Body")
                        {
                            faceRenderer = skinned;
                        }
                        else if (nodes[nodeIndex].name == "Eyes")
                        {
                            eyesRenderer = skinned;
                        }
                        // bodyOnly keeps the mesh's own bounds; otherwise a 10-unit cube centred
                        // on the node is used.
                        skinned.localBounds = bodyOnly ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one * 10f);
                        skinned.updateWhenOffscreen = true;
                    }
                    // Disabling the component stops Update, so a bodyOnly model keeps the pose
                    // read from the file and has no clips, audio or expressions.
                    if (bodyOnly)
                    {
                        enabled = false;
                        return true;
                    }
                    // Each clip is a list of tracks. A track names a node and a path (Update
                    // writes 0 to position, 1 to rotation and anything else to scale), followed by
                    // a time block and then a value block.
                    int clipCount = Count(r, 100);
                    clips = new Clip[clipCount];
                    for (int c = 0; c < clipCount; c++)
                    {
                        Clip item = new Clip();
                        item.name = Text(r);
                        int channels = Count(r, 5000);
                        item.tracks = new Track[channels];
                        for (int t = 0; t < channels; t++)
                        {
                            Track track = new Track();
                            track.node = r.ReadInt32();
                            track.path = r.ReadInt32();
                            int keys = Count(r, 100000);
                            track.times = new float[keys];
                            track.values = new Vector4[keys];
                            for (int k = 0; k < keys; k++)
                            {
                                track.times[k] = r.ReadSingle();
                            }
                            for (int k = 0; k < keys; k++)
                            {
                                // Only rotation tracks store a fourth float; other paths read
                                // three and set w to 0, so the record length depends on the path.
                                track.values[k] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                                    track.path == 1 ? r.ReadSingle() : 0f);
                            }
                            // A clip lasts until its latest final key; tracks ending at 2.5 s and
                            // 4 s give 4 s. Update's BinarySearch needs each track's times to
                            // ascend.
                            if (keys > 0)
                            {
                                item.duration = Mathf.Max(item.duration, track.times[keys - 1]);
                            }
                            item.tracks[t] = track;
                        }
                        clips[c] = item;
                    }
                    // Both helpers log and return on failure rather than throwing, so a bad
                    // expression or horn file does not fail the rig load.
                    LoadExpressions();
                    LoadHornCurve();
                    // The seventh node, when present, is passed with the model to
                    // GameVisuals.TryCollectorHorn; a null result leaves the horn unanimated.
                    if (nodes.Length > 6)
                    {
                        horn = GameVisuals.TryCollectorHorn(model, nodes[6]);
                    }
                    if (horn != null)
                    {
                        hornMorph = horn.GetComponent<CollectorHornMorph>();
                    }
                    // Fully 3D source that fades linearly between 1.5 and 15 units.
                    audioSource = gameObject.AddComponent<AudioSource>();
                    audioSource.spatialBlend = 1f;
                    audioSource.rolloffMode = AudioRolloffMode.Linear;
                    audioSource.minDistance = 1.5f;
                    audioSource.maxDistance = 15f;
                    // A missing wav leaves the static field null, so the next Load tries again.
                    if (emptyLoop == null)
                    {
                        emptyLoop = MakeLoop(CartAudio.TryLoadWav("collector_empty"));
                    }
                    if (fullLoop == null)
                    {
                        fullLoop = MakeLoop(CartAudio.TryLoadWav("collector_full"));
                    }
                    // Music indices match clip indices, and only the two loops are crossfaded; a
                    // null entry makes PlayClip skip audio for that clip.
                    music = new[] { emptyLoop, CartAudio.TryLoadWav("collector_transfer"), fullLoop };
                    // Must be set before PlayClip, which reads it to decide looping.
                    previewMode = preview;
                    PlayClip(0);
                    Plugin.Log.LogInfo("Collector preview loaded: " + meshCount + " skinned meshes, "
                        + boneCount + " bones, " + clipCount + " clips.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Collector preview could not load: " + e);
                return false;
            }
        }

        /// <summary>
        /// Null until Load has read the node section.
        /// </summary>
        internal Transform[] RigNodes
        {
            get
            {
                return nodes;
            }
        }

        /// <summary>
        /// An optional file: a missing one is skipped silently, while a bad one logs a warning and
        /// leaves hornCurveKeys null, so Update uses its sine fallback.
        /// </summary>
        private void LoadHornCurve()
        {
            string path = AssetPaths.Resolve(Path.Combine("Collector", "collector_horn_curve.bin"));
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "RGHCV001")
                    {
                        throw new InvalidDataException("Unknown horn curve data");
                    }
                    float period = r.ReadSingle();
                    int count = Count(r, 1000);
                    // The file is 16 header bytes (8 tag, 4 period, 4 count) plus 8 bytes per
                    // pair; 10 pairs must total exactly 96 bytes, so any trailing or missing data
                    // is rejected.
                    if (period <= 0f || count < 2 || r.BaseStream.Length != 16L + count * 8L)
                    {
                        throw new InvalidDataException("Invalid horn curve");
                    }
                    float[] values = new float[count * 2];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = r.ReadSingle();
                    }
                    // Compares each even entry with the one two places before; equal neighbours
                    // are accepted.
                    for (int i = 2; i < values.Length; i += 2)
                    {
                        if (values[i] < values[i - 2])
                        {
                            throw new InvalidDataException("Unsorted horn curve");
                        }
                    }
                    // The fields are assigned only after every check passes, so a failed read
                    // never leaves a partial curve.
                    hornCurvePeriod = period;
                    hornCurveKeys = values;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load Collector horn curve: " + e.Message);
            }
        }

        /// <summary>
        /// Reads body and eye shape deltas plus weight key lists, and requires the file to be
        /// consumed exactly before touching either mesh. Does nothing when either renderer or the
        /// file is missing. Failures are logged and leave expressions null.
        /// </summary>
        private void LoadExpressions()
        {
            string path = AssetPaths.Resolve(Path.Combine("Collector", "collector_expressions.bin"));
            if (faceRenderer == null || eyesRenderer == null || !File.Exists(path))
            {
                return;
            }
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "RGHEX002")
                    {
                        throw new InvalidDataException("Unknown expression data");
                    }
                    int[] faceMap, eyeMap;
                    // The shape counts are fixed at 3 body shapes and 8 eye shapes, each with one
                    // delta per vertex of its target mesh; any mismatch throws.
                    Vector3[][] face = ReadShapes(r, faceRenderer.sharedMesh.vertexCount, 3, out faceMap);
                    Vector3[][] eyes = ReadShapes(r, eyesRenderer.sharedMesh.vertexCount, 8, out eyeMap);
                    // Up to 10 key lists, indexed like the clips, because Update passes the clip
                    // index to ApplyExpressions.
                    int tracks = Count(r, 10);
                    ExpressionKey[][] keysPerAction = new ExpressionKey[tracks][];
                    for (int a = 0; a < tracks; a++)
                    {
                        keysPerAction[a] = new ExpressionKey[Count(r, 10000)];
                        for (int k = 0; k < keysPerAction[a].Length; k++)
                        {
                            keysPerAction[a][k] = new ExpressionKey
                            {
                                time = r.ReadSingle(),
                                weights = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
                            };
                        }
                    }
                    // Extra bytes reject the whole file before any blend shape is added.
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        throw new InvalidDataException("Unexpected expression data");
                    }
                    // Load builds these meshes without blend shapes, so the shapes added here
                    // become indices 0..2 and 0..7, the indices ApplyExpressions sets.
                    for (int i = 0; i < face.Length; i++)
                    {
                        // Each shape is a single frame at weight 100 with position deltas only;
                        // normals and tangents are left null.
                        faceRenderer.sharedMesh.AddBlendShapeFrame("RGH expression " + faceMap[i],
                            100f, face[i], null, null);
                    }
                    for (int i = 0; i < eyes.Length; i++)
                    {
                        eyesRenderer.sharedMesh.AddBlendShapeFrame("RGH eye target " + eyeMap[i],
                            100f, eyes[i], null, null);
                    }
                    expressions = keysPerAction;
                    Plugin.Log.LogInfo("Collector: loaded three body and eight eye morph targets from original expression tracks.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load Collector expressions: " + e.Message);
            }
        }

        /// <summary>
        /// Requires the vertex and shape counts in the file to equal the caller's, then reads for
        /// each shape an id and one delta per vertex; the ids are used only to name the shapes.
        /// </summary>
        private static Vector3[][] ReadShapes(BinaryReader r, int expectedVertices,
            int expectedShapes, out int[] ids)
        {
            int vertices = Count(r, 200000), shapes = Count(r, 16);
            if (vertices != expectedVertices || shapes != expectedShapes)
            {
                throw new InvalidDataException("Expression mesh mismatch");
            }
            Vector3[][] data = new Vector3[shapes][];
            ids = new int[shapes];
            for (int s = 0; s < shapes; s++)
            {
                ids[s] = r.ReadInt32();
                data[s] = new Vector3[vertices];
                for (int v = 0; v < vertices; v++)
                {
                    data[s][v] = Vec3(r);
                }
            }
            return data;
        }

        /// <summary>
        /// A linear scan finds the first key at or after 'at', or the last key, and blends it with
        /// the key before. With keys at 0, 1 and 2 and at = 1.5, next is 2, previous is 1 and p is
        /// 0.5. Before the first key both indices are 0, so p is 0; past the last key p clamps to
        /// 1.
        /// </summary>
        private void ApplyExpressions(int action, float at)
        {
            if (expressions == null || faceRenderer == null || eyesRenderer == null
                || action < 0 || action >= expressions.Length)
            {
                return;
            }
            ExpressionKey[] keys = expressions[action];
            if (keys.Length == 0)
            {
                return;
            }
            int next = 0;
            while (next < keys.Length - 1 && keys[next].time < at)
            {
                next++;
            }
            int previous = Mathf.Max(0, next - 1);
            float length = keys[next].time - keys[previous].time;
            float p = length > 0f ? Mathf.Clamp01((at - keys[previous].time) / length) : 0f;
            Vector4 weights = Vector4.Lerp(keys[previous].weights, keys[next].weights, p);
            // x, y and z drive the three body shapes, clamped to 0..1 and scaled to the 0..100
            // blend weight range.
            faceRenderer.SetBlendShapeWeight(0, Mathf.Clamp01(weights.x) * 100f);
            faceRenderer.SetBlendShapeWeight(1, Mathf.Clamp01(weights.y) * 100f);
            faceRenderer.SetBlendShapeWeight(2, Mathf.Clamp01(weights.z) * 100f);
            // w is split into two ramps: openAmount rises from 0 at w = 0.5 to 1 at w = 1, while
            // closedAmount peaks at w = 0.5 and is 0 at both ends. For example, w = 0.75 gives 0.5
            // and 0.5, and w = 0.25 gives 0 and 0.5.
            float eyesAmount = Mathf.Clamp01(weights.w);
            float openAmount = Mathf.Max(0f, 2f * eyesAmount - 1f);
            float closedAmount = 1f - Mathf.Abs(2f * eyesAmount - 1f);
            // Even eye shapes take openAmount and odd ones take closedAmount.
            for (int i = 0; i < 8; i++)
            {
                eyesRenderer.SetBlendShapeWeight(i, 100f * (i % 2 == 0 ? openAmount : closedAmount));
            }
        }

        /// <summary>
        /// Copies every sample, passes them to CollectorLoopBlend.Make with 0.35 s worth of frames
        /// (15435 at 44100 Hz) and wraps the result in a new clip. Returns null for a null source,
        /// and the source itself when GetData fails or anything throws.
        /// </summary>
        private static AudioClip MakeLoop(AudioClip source)
        {
            if (source == null)
            {
                return null;
            }
            try
            {
                float[] data = new float[source.samples * source.channels];
                if (!source.GetData(data, 0))
                {
                    return source;
                }
                float[] loop = CollectorLoopBlend.Make(data, source.channels, Mathf.RoundToInt(source.frequency * 0.35f));
                AudioClip result = AudioClip.Create(source.name + "_seamless",
                    loop.Length / source.channels, source.channels, source.frequency, false);
                result.SetData(loop, 0);
                return result;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not crossfade Collector loop: " + e.Message);
                return source;
            }
        }

        /// <summary>
        /// Resets the clip clock and reads the volume from config on each call. In preview the
        /// audio never loops because Update advances clips itself; outside preview it loops except
        /// in state 1. A null music entry leaves the audio source untouched. Needs a completed
        /// Load, because it uses audioSource, music and clips.
        /// </summary>
        private void PlayClip(int index)
        {
            clip = index;
            time = 0f;
            audioSource.volume = CartConfig.CollectorVolume.Value;
            audioSource.loop = !previewMode && state != 1;
            if (music[index] != null)
            {
                audioSource.clip = music[index];
                audioSource.Play();
            }
            Plugin.Log.LogInfo("Collector preview: " + clips[index].name);
        }

        /// <summary>
        /// Also restarts the horn clock; 0 maps to clip 0, 1 to clip 1 and any other value to clip
        /// 2.
        /// </summary>
        internal void SetState(int value)
        {
            state = value;
            performanceTime = 0f;
            PlayClip(value == 0 ? 0 : (value == 1 ? 1 : 2));
        }

        // Every frame when visible and near, 15 Hz when visible beyond 15 m,
        // 5 Hz when not rendered, and no poses beyond 40 m.
        private bool PoseThisFrame()
        {
            Camera camera = GameNetworkManager.Instance != null
                && GameNetworkManager.Instance.localPlayerController != null
                ? GameNetworkManager.Instance.localPlayerController.gameplayCamera : null;
            // Without a local player camera, or in preview mode, every frame is posed.
            if (camera == null || previewMode)
            {
                return true;
            }
            // The squared distance is compared with squared thresholds: 1600 for 40 m and 225 for
            // 15 m.
            float distance = (camera.transform.position - transform.position).sqrMagnitude;
            if (distance > 40f * 40f)
            {
                PosesSkipped++;
                return false;
            }
            if (skins == null)
            {
                skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            }
            bool rendered = false;
            foreach (SkinnedMeshRenderer skin in skins)
            {
                if (skin != null && skin.isVisible)
                {
                    rendered = true;
                    break;
                }
            }
            // An interval of 0 means pose every frame; for example, a rendered model 20 m away
            // (400 > 225) poses at most once every 1/15 s.
            float interval = !rendered ? (1f / 5f) : (distance > 15f * 15f ? (1f / 15f) : 0f);
            if (interval <= 0f)
            {
                return true;
            }
            if (Time.time < nextPose)
            {
                PosesSkipped++;
                return false;
            }
            nextPose = Time.time + interval;
            return true;
        }

        private void Update()
        {
            // Nothing runs until Load has read at least three clips, since the code below indexes
            // clips 0..2.
            if (clips == null || clips.Length < 3)
            {
                return;
            }
            time += Time.deltaTime;
            performanceTime += Time.deltaTime;
            Clip c = clips[clip];
            // A clip runs for its animation length or its music length, whichever is longer, with
            // 5 s used when the music entry is null; 3 s of animation with 8 s of music gives 8 s.
            float clipEnd = Mathf.Max(
                c.duration,
                music[clip] != null ? music[clip].length : 5f);
            // Preview cycles through clips 0, 1, 2, 0 and so on, each time the end is reached.
            if (previewMode && time >= clipEnd)
            {
                PlayClip((clip + 1) % 3);
                c = clips[clip];
            }
            else if (!previewMode && state == 1 && time >= c.duration && clip == 1)
            {
                // Outside preview, state 1 plays clip 1's animation once and then switches to clip
                // 2 without calling PlayClip, so the audio already playing continues.
                clip = 2;
                time = 0f;
                c = clips[clip];
            }
            // Animation time wraps within the clip, so 7 s into a 3 s clip samples at 1 s; a
            // zero-length clip always samples at 0.
            float at = c.duration > 0f ? time % c.duration : 0f;
            // The clocks advance even on skipped frames, so throttled poses stay in time;
            // expressions and the horn are skipped along with the pose.
            if (!PoseThisFrame())
            {
                return;
            }
            foreach (Track track in c.tracks)
            {
                if (track.times.Length == 0)
                {
                    continue;
                }
                // BinarySearch returns the exact key or the complement of the first larger key,
                // and the clamp holds later times on the last key. With times 0, 1 and 2 at 1.5,
                // next is 2, previous is 1 and p is 0.5.
                int next = Array.BinarySearch(track.times, at);
                if (next < 0)
                {
                    next = ~next;
                }
                next = Mathf.Clamp(next, 0, track.times.Length - 1);
                int previous = Mathf.Max(0, next - 1);
                float length = track.times[next] - track.times[previous];
                float p = length > 0f ? Mathf.Clamp01((at - track.times[previous]) / length) : 0f;
                Vector4 a = track.values[previous], b = track.values[next];
                // Rotation keys are slerped between the stored quaternions; the other paths are
                // lerped componentwise.
                if (track.path == 1)
                {
                    nodes[track.node].localRotation = Quaternion.Slerp(
                        new Quaternion(a.x, a.y, a.z, a.w), new Quaternion(b.x, b.y, b.z, b.w), p);
                }
                else
                {
                    Vector4 value = Vector4.Lerp(a, b, p);
                    if (track.path == 0)
                    {
                        nodes[track.node].localPosition = new Vector3(value.x, value.y, value.z);
                    }
                    else
                    {
                        nodes[track.node].localScale = new Vector3(value.x, value.y, value.z);
                    }
                }
            }
            // Expression key lists are indexed by clip, so clip 1 uses list 1.
            ApplyExpressions(clip, at);
            if (hornMorph != null)
            {
                // The horn moves in states 1 and 2, or in preview on clips 1 and 2. Otherwise it
                // eases toward 0 by a share of 10 × deltaTime per frame, about 17% at 60 fps.
                if (state == 1 || state == 2 || (previewMode && clip != 0))
                {
                    if (hornCurveKeys != null)
                    {
                        hornFactor = CollectorHornCurve.Sample(performanceTime, hornCurvePeriod, hornCurveKeys);
                    }
                    else
                    {
                        // Without a curve the horn follows the square of a sine of
                        // performanceTime, which stays within 0..1.
                        float s = Mathf.Sin(performanceTime * 13f);
                        hornFactor = s * s;
                    }
                }
                else
                {
                    hornFactor = Mathf.Lerp(hornFactor, 0f,
                        Mathf.Clamp01(10f * Time.deltaTime));
                }
                hornMorph.Apply(hornFactor);
            }
        }

        /// <summary>
        /// One animated channel: a node index into nodes, a path selecting position (0), rotation
        /// (1) or scale (other), and parallel key times and values.
        /// </summary>
        private sealed class Track
        {
            public int node;
            public int path;
            public float[] times;
            public Vector4[] values;
        }

        /// <summary>
        /// duration is the latest final key time across the clip's tracks, or 0 when no track has
        /// keys.
        /// </summary>
        private sealed class Clip
        {
            public string name;
            public Track[] tracks;
            public float duration;
        }

        /// <summary>
        /// x to z of weights feed the body shapes, and w feeds the eye ramps.
        /// </summary>
        private sealed class ExpressionKey
        {
            public float time;
            public Vector4 weights;
        }
    }
}
