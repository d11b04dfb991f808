/*
 * Splits a glTF 2.0 binary (.glb) into its JSON text and a private copy of its BIN chunk, checking
 * the header and chunk bounds. It parses the JSON once, through a parser the caller passes to the
 * constructor, into the serializable Gltf* classes. Read turns an accessor into a flat array of
 * doubles, and MeshData uses it for the first primitive of a mesh. JointNames maps a skin's joints
 * to node names. FaceOffPointer and FaceOffCached hold data and have no behaviour here.
 */
using System;
using System.Text;

namespace Bars.Gameplay {
    [Serializable]
    public sealed class GltfAccessor {
        public int    byteOffset;
        public int    componentType;
        public int    count;
        public bool   normalized;
        /// <summary>
        /// Read uses this value directly as an index into bufferViews, so an accessor left at -1
        /// fails with an index-out-of-range error.
        /// </summary>
        public int    bufferView = -1;
        public string type = "";
    }

    [Serializable]
    public sealed class GltfBufferView {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        /// <summary>
        /// Zero means tightly packed, and Read then uses component size times width as the stride.
        /// </summary>
        public int byteStride;
    }

    [Serializable]
    public sealed class GltfPrimitive {
        public GltfAttributes attributes = new GltfAttributes();
        /// <summary>
        /// MeshData passes this to Read unchanged, so a primitive with no indices fails there.
        /// </summary>
        public int indices  = -1;
        public int material = -1;
    }

    [Serializable]
    public sealed class GltfMesh {
        public string          name = "";
        public GltfPrimitive[] primitives = Array.Empty<GltfPrimitive>();
    }

    [Serializable]
    public sealed class GltfSkin {
        public int[] joints = Array.Empty<int>();
        public int   inverseBindMatrices = -1;
    }

    [Serializable]
    public sealed class GltfNode {
        public string name = "";
    }

    [Serializable]
    public sealed class GltfDocument {
        public GltfAccessor[]   accessors   = Array.Empty<GltfAccessor>();
        public GltfBufferView[] bufferViews = Array.Empty<GltfBufferView>();
        public GltfMesh[]       meshes      = Array.Empty<GltfMesh>();
        public GltfSkin[]       skins       = Array.Empty<GltfSkin>();
        public GltfNode[]       nodes       = Array.Empty<GltfNode>();
    }

    /// <summary>
    /// A glTF 2.0 .glb, split into its JSON chunk and its BIN chunk.
    /// </summary>
    public sealed class FaceOffGlb {
        public readonly string json;
        public readonly GltfDocument doc;
        private readonly byte[] bin;

        public FaceOffGlb(byte[] data, Func<string, GltfDocument> parse) {
            const uint MAGIC = 0x46546C67; // "glTF"
            // 28 bytes is the 12-byte file header plus two 8-byte chunk headers, the smallest size
            // with both chunk headers present.
            if (data == null || data.Length < 28)
                throw new InvalidOperationException("not a glTF 2.0 binary");
            if (BitConverter.ToUInt32(data, 0) != MAGIC)
                throw new InvalidOperationException("not a glTF 2.0 binary");
            // The version at offset 4 must be 2. The total-length field at offset 8 is not
            // checked.
            if (BitConverter.ToUInt32(data, 4) != 2)
                throw new InvalidOperationException("not a glTF 2.0 binary");

            uint jsonLength32 = BitConverter.ToUInt32(data, 12);
            // The comparison is done in uint, so a huge length cannot wrap negative. Keeping 28
            // bytes in reserve keeps the BIN chunk header, at 20 + jsonLength, inside the data.
            if (jsonLength32 > (uint)(data.Length - 28))
                throw new InvalidOperationException("the JSON chunk overruns the file");
            int jsonLength = (int)jsonLength32;
            if (BitConverter.ToUInt32(data, 16) != 0x4E4F534A) // "JSON"
                throw new InvalidOperationException("the first chunk is not JSON");
            json = Encoding.UTF8.GetString(data, 20, jsonLength);

            int at = 20 + jsonLength;
            uint binLength32 = BitConverter.ToUInt32(data, at);
            // The earlier bound makes at + 8 at most data.Length, so the subtraction is not
            // negative.
            if (binLength32 > (uint)(data.Length - at - 8))
                throw new InvalidOperationException("the BIN chunk overruns the file");
            int binLength = (int)binLength32;
            if (BitConverter.ToUInt32(data, at + 4) != 0x004E4942) // "BIN\0"
                throw new InvalidOperationException("the second chunk is not BIN");
            // The copy keeps the BIN bytes independent of later changes to the caller's array.
            bin = new byte[binLength];
            Buffer.BlockCopy(data, at + 8, bin, 0, binLength);

            // Parsed once, here, and held.
            doc = parse(json);
        }

        // Number of components per element for an accessor type.
        private static int Width(string type) {
            switch (type) {
                case "SCALAR": return 1;
                case "VEC2":   return 2;
                case "VEC3":   return 3;
                case "VEC4":   return 4;
                case "MAT4":   return 16;
                default: throw new InvalidOperationException("accessor type " + type);
            }
        }

        public double[] Read(int index) {
            var a  = doc.accessors[index];
            var bv = doc.bufferViews[a.bufferView];
            int width = Width(a.type);
            // Components of types 5126 and 5125 are 4 bytes, 5123 and 5122 are 2, and any other
            // type is 1. The switch below reads only 5126, 5125, 5123 and 5121.
            int cSize = a.componentType == 5126 || a.componentType == 5125 ? 4
                      : a.componentType == 5123 || a.componentType == 5122 ? 2 : 1;
            // For example, a packed VEC3 of floats gives a stride of 4 × 3 = 12.
            int stride = bv.byteStride > 0 ? bv.byteStride : cSize * width;
            if (a.count < 0 || a.byteOffset < 0 || bv.byteOffset < 0)
                throw new InvalidOperationException("accessor " + index + " is out of range");
            if (a.count > 0) {
                // This is the end of the last element. For count 3, VEC3 floats, stride 12 and
                // zero offsets, it is 0 + 2·12 + 12 = 36 bytes. Long arithmetic keeps large counts
                // from overflowing.
                long end = (long)bv.byteOffset + a.byteOffset
                         + (long)(a.count - 1) * stride + (long)cSize * width;
                if (end > bin.Length)
                    throw new InvalidOperationException("accessor " + index + " overruns the BIN chunk");
            }
            if ((long)a.count * width > int.MaxValue)
                throw new InvalidOperationException("accessor " + index + " is out of range");
            var o = new double[a.count * width];
            // When count is above zero, the end check bounds this sum by bin.Length. With count
            // zero the loop never runs.
            int baseAt = bv.byteOffset + a.byteOffset;
            for (int i = 0; i < a.count; i++)
                for (int w = 0; w < width; w++) {
                    // Component w of element i sits w component sizes past the start of that
                    // element's stride.
                    int at = baseAt + i * stride + w * cSize;
                    double v;
                    switch (a.componentType) {
                        case 5126: v = BitConverter.ToSingle(bin, at); break;
                        case 5125: v = BitConverter.ToUInt32(bin, at); break;
                        case 5123: v = BitConverter.ToUInt16(bin, at);
                                   // Normalized unsigned shorts divide by their maximum, so 65535
                                   // becomes 1.0. Unsigned bytes do the same with 255 below.
                                   if (a.normalized) v /= 65535.0; break;
                        case 5121: v = bin[at];
                                   if (a.normalized) v /= 255.0; break;
                        default: throw new InvalidOperationException(
                                     "component type " + a.componentType);
                    }
                    // The output is element-major, so element i fills slots i·width to i·width +
                    // width − 1.
                    o[i * width + w] = v;
                }
            return o;
        }

        /// <summary>
        /// Returns -1 when no mesh matches, and the first index when names repeat.
        /// </summary>
        public int MeshNamed(string name) =>
            Array.FindIndex(doc.meshes, m => m.name == name);

        public FaceOffMeshData MeshData(int mesh) {
            // Only the first primitive is read. A mesh with no primitives throws here.
            var p = doc.meshes[mesh].primitives[0];
            return new FaceOffMeshData {
                positions = Read(p.attributes.POSITION),
                normals   = Read(p.attributes.NORMAL),
                uvs       = Read(p.attributes.TEXCOORD_0),
                joints    = Array.ConvertAll(Read(p.attributes.JOINTS_0), v => (int)v),
                weights   = Read(p.attributes.WEIGHTS_0),
                triangles = Array.ConvertAll(Read(p.indices), v => (int)v),
            };
        }

        // Names follow the skin's joint index order.
        public string[] JointNames(int skin = 0) =>
            Array.ConvertAll(doc.skins[skin].joints, j => doc.nodes[j].name);
    }

    public sealed class FaceOffPointer {
        public string body;
        public long   glbBytes;
        public long   entryBytes;
        public string glbSha256;
        public string entrySha256;
    }

    public sealed class FaceOffCached {
        public string universeId;
        public string body;
        public int    revision;
        public byte[] glb;
        public string entryJson;
    }
}
