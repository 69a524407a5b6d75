/*
 * Runs one small command-line example per library, picked by the first argument, with the other
 * arguments as file paths. Most examples parse a game file, print a short summary to the console,
 * and write the parsed data back out through the matching writer, so the output can be compared
 * with the input. The two database examples share one helper that reads records and one that
 * writes them. The OpenGL example takes no files: it draws a triangle off screen and reads the
 * pixels back.
 */
using System;
using System.IO;
using System.Linq;
using ColladaIO;
using OOTK;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using TQ.Animation;
using TQ.ArcLib;
using TQ.ArcUtils;
using TQ.ArzLib;
using TQ.ArzUtils;
using TQ.Mesh;
using TQ.Mesh.Protobuf;
using Buffer = OOTK.Buffer;

namespace Examples
{
    /// <summary>
    /// One short example for each library: Examples.exe LIBRARY FILES...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the switch sees an empty string and falls to the usage text, so
            // the process exits with 1. Every example that returns gives exit code 0.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "arc": Arc(args[1], args[2]); break;
                case "mergetext": MergeText(args[1], args[2], args[3]); break;
                case "arz": Arz(args[1], args[2]); break;
                case "arzdiff": ArzDiff(args[1], args[2], args[3]); break;
                case "msh": Msh(args[1], args[2]); break;
                case "anm": Anm(args[1], args[2]); break;
                case "pb": Pb(args[1], args[2]); break;
                case "collada": Collada(args[1]); break;
                case "dxt": Dxt(args[1], args[2]); break;
                case "gl": Gl(); break;
                default:
                    Console.WriteLine("Examples.exe arc|mergetext|arz|arzdiff|msh|anm|pb|collada|dxt|gl FILES...");
                    return 1;
            }
            return 0;
        }

        static void Arc(string input, string output)
        {
            using (var source = File.OpenRead(input))
            using (var destination = File.Create(output))
            {
                var reader = new ArcReader(source);
                // The header bytes and the two unnamed header values are passed through, so the
                // copy keeps them as they were read.
                var writer = new ArcWriter(destination, reader.Header, reader.Unknown1, reader.Unknown2);
                foreach (var entry in reader.GetFileInfo())
                {
                    // An entry holds only an offset and a length into the archive's name data, so
                    // its name is looked up through the reader.
                    var name = reader.GetString(entry.NameOffset, entry.NameLength);
                    Console.WriteLine("{0} {1} {2}", name, entry.Storage, entry.RealSize);
                    // Every entry is written compressed, whatever storage it had in the source.
                    writer.WriteFile(name, reader.GetBytes(entry), AssetInfo.StorageType.Compressed);
                }
                writer.Finish();
            }
        }

        static void MergeText(string main, string filler, string output)
        {
            bool clean;
            // Reports not clean when the filler has a line that is not a key=value pair, or an
            // entry that the main archive lacks. The main archive's entries are kept as they are,
            // as the archive tests show.
            StringUtils.MergeTextArcs(main, filler, output, out clean);
            Console.WriteLine(clean ? "clean" : "not clean");
        }

        static Record[] ReadRecords(string path)
        {
            var reader = ArzReader.FromFile(path);
            // The string table is turned into an array once, and that same array is passed to
            // every GetRecord call.
            var strings = reader.GetStrings().ToArray();
            return reader.GetRecordInfo().Select(x => reader.GetRecord(x, strings)).ToArray();
        }

        static void WriteRecords(string path, Record[] records)
        {
            using (var stream = File.Create(path))
                ArzWriter.WriteARZ(stream, records);
        }

        static void Arz(string input, string output)
        {
            var records = ReadRecords(input);
            foreach (var record in records)
            {
                Console.WriteLine("{0} ({1})", record.Id, record.Type);
                foreach (var field in record.Fields)
                    Console.WriteLine("  {0} = {1}", field.Key, field);
            }
            WriteRecords(output, records);
        }

        static void ArzDiff(string mod, string baseDatabase, string output)
        {
            // ToDictionary throws if the base database holds two records with the same id.
            var baseRecords = ReadRecords(baseDatabase).ToDictionary(x => x.Id);
            var records = ReadRecords(mod).Select(record =>
            {
                Record baseRecord;
                // A mod record with no match in the base leaves baseRecord null. Diff(null) then
                // keeps all of its fields, and the record is written on its own.
                baseRecords.TryGetValue(record.Id, out baseRecord);
                var diff = record.Diff(baseRecord);
                Console.WriteLine("{0}: {1} fields differ", record.Id, diff.Fields.Length);
                // Diff turns each field that the base has but the mod dropped into a null field.
                // Combine keeps the diff's field on a clash and adds the other base fields, and
                // ClearNullFields then removes the null markers. Example: base hp=100, old=1 and
                // mod hp=150 give a diff of hp=150 plus a null old, written as hp=150 only. The
                // printed count includes the null markers, and base records that the mod lacks are
                // not written.
                return (baseRecord == null ? diff : diff.Combine(baseRecord)).ClearNullFields();
            }).ToArray();
            WriteRecords(output, records);
        }

        static void Msh(string input, string output)
        {
            var mesh = Mesh.Parse(File.ReadAllBytes(input));
            // An array the parser left null counts as zero. Triangles is two-dimensional, so its
            // first dimension is the number of triangles.
            Console.WriteLine("vertices {0}, triangles {1}, draw calls {2}, bones {3}, shaders {4}",
                mesh.Vertices == null ? 0 : mesh.Vertices.Length,
                mesh.Triangles == null ? 0 : mesh.Triangles.GetLength(0),
                mesh.DrawCalls == null ? 0 : mesh.DrawCalls.Length,
                mesh.Bones == null ? 0 : mesh.Bones.Length,
                mesh.Shaders == null ? 0 : mesh.Shaders.Length);
            File.WriteAllBytes(output, mesh.GetBytes());
        }

        static void Anm(string input, string output)
        {
            var animation = Animation.Parse(File.ReadAllBytes(input));
            Console.WriteLine("bones: " + string.Join(", ", animation.BoneAnimations.Select(x => x.BoneName)));
            // The frame count shown is the first bone's, or 0 when there are no bones. GetBytes
            // throws InvalidOperationException when bones differ in frame count, as the animation
            // tests show.
            Console.WriteLine("frames {0}, fps {1}", animation.BoneAnimations.Select(x => x.BoneAnimationFrames.Length).FirstOrDefault(), animation.Fps);
            foreach (var point in animation.CallbackPoints)
                Console.WriteLine("callback {0} at frame {1}", point.Identifier, point.Frame);
            File.WriteAllBytes(output, animation.GetBytes());
        }

        static void Pb(string input, string output)
        {
            var mesh = Mesh.Parse(File.ReadAllBytes(input));
            // Each triangle row [i, 0..2] becomes a three-element VertexIndices array, Axes is
            // flattened with Cast<float>, and a mesh without bones gets an empty bone list.
            var data = new TQMesh
            {
                Vertices = mesh.Vertices.Select(x => new TQMesh.Vertex
                {
                    Position = x.Position, Normal = x.Normal, Tangent = x.Tangent, Bitangent = x.Bitangent,
                    UV = x.UV, Weights = x.Weights, Bones = x.Bones
                }).ToArray(),
                Triangles = Enumerable.Range(0, mesh.Triangles.GetLength(0))
                    .Select(i => new TQMesh.Triangle { VertexIndices = new[] { mesh.Triangles[i, 0], mesh.Triangles[i, 1], mesh.Triangles[i, 2] } }).ToArray(),
                DrawCalls = mesh.DrawCalls.Select(x => new TQMesh.DrawCall { StartFace = x.StartFace, FaceCount = x.FaceCount }).ToArray(),
                Bones = (mesh.Bones ?? new Bone[0]).Select(x => new TQMesh.Bone
                {
                    Name = x.Name, FirstChild = x.FirstChild, ChildCount = x.ChildCount,
                    Axes = x.Axes.Cast<float>().ToArray(), Position = x.Position
                }).ToArray()
            };
            // The file is saved and then loaded again, so the counts printed below come from what
            // PbIO.Load read.
            using (var stream = File.Create(output))
                PbIO.Save(stream, data);
            using (var stream = File.OpenRead(output))
                data = PbIO.Load(stream);
            Console.WriteLine("vertices {0}, triangles {1}, draw calls {2}, bones {3}",
                data.Vertices.Length, data.Triangles.Length, data.DrawCalls.Length, data.Bones == null ? 0 : data.Bones.Length);
            Console.WriteLine(PbIO.GetProto());
        }

        static void Collada(string input)
        {
            var mesh = Mesh.Parse(File.ReadAllBytes(input));
            foreach (var node in mesh.Bones.GetBoneTree().GetRigNodes())
                Console.WriteLine(node);
        }

        static void Dxt(string input, string output)
        {
            var bytes = File.ReadAllBytes(input);
            // Reads the input as DDS: after the four-byte magic, the header holds the height at
            // byte 12, the width at byte 16 and the pixel format's FourCC at byte 84, and the
            // first surface starts at byte 128.
            var height = BitConverter.ToInt32(bytes, 12);
            var width = BitConverter.ToInt32(bytes, 16);
            var fourCC = System.Text.Encoding.ASCII.GetString(bytes, 84, 4);
            // Any FourCC other than DXT1 or DXT3 is decoded as DXT5.
            var format = fourCC == "DXT1" ? PixelInternalFormat.CompressedRgbaS3tcDxt1Ext
                : fourCC == "DXT3" ? PixelInternalFormat.CompressedRgbaS3tcDxt3Ext
                : PixelInternalFormat.CompressedRgbaS3tcDxt5Ext;
            // Counts 4x4 blocks per side, rounded up and at least one, at 8 bytes each for DXT1
            // and 16 for the others. Example: a 100x60 DXT5 image has 25 by 15 blocks, so 375 * 16
            // = 6000 bytes. Smaller mip levels after the top surface are left out.
            var size = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * (fourCC == "DXT1" ? 8 : 16);
            var data = bytes.Skip(128).Take(size).ToArray();
            var pixels = Ablicht.Decompress(format, width, height, data, PixelFormat.BgraInteger, PixelType.UnsignedInt8888);
            File.WriteAllBytes(output, pixels);
            Console.WriteLine("{0} {1}x{2}, first pixel BGRA {3} {4} {5} {6}", fourCC, width, height, pixels[0], pixels[1], pixels[2], pixels[3]);
        }

        static void Gl()
        {
            const int size = 64;
            // The window only supplies an OpenGL context, and MakeCurrent runs before any GL
            // object is created.
            using (var window = new GameWindow(size, size))
            {
                window.MakeCurrent();
                var program = new OOTK.Program("flat",
                    new OOTK.Shader("flat.vert", "#version 330\nin vec2 position;\nvoid main() { gl_Position = vec4(position, 0.0, 1.0); }", ShaderType.VertexShader),
                    new OOTK.Shader("flat.frag", "#version 330\nuniform vec4 color;\nout vec4 fragColor;\nvoid main() { fragColor = color; }", ShaderType.FragmentShader));
                var buffer = new Buffer("triangle");
                buffer.Bind(BufferTarget.ArrayBuffer);
                // Three vertices of two floats each, with corners at (-0.5, -0.5), (0.5, -0.5) and
                // (0, 0.5) in normalised device coordinates.
                buffer.BufferData(new[] { -0.5f, -0.5f, 0.5f, -0.5f, 0f, 0.5f }, BufferUsageHint.StaticDraw);
                var vao = new VertexArrayObject("triangle");
                vao.Bind();
                // The array buffer is still bound here, which is how OpenGL ties the attribute to
                // it. The stride of 8 is two 4-byte floats.
                vao.EnableVertexAttribPointer(program, "position", 2, VertexAttribPointerType.Float, false, 8, 0);
                var texture = new Texture("colour", TextureTarget.Texture2D);
                texture.Bind();
                texture.TexImage2D_(PixelInternalFormat.Rgba8, size, size, PixelFormat.Rgba, PixelType.UnsignedByte);
                var depth = new Renderbuffer("depth");
                depth.Bind();
                depth.Storage(size, size, RenderbufferStorage.DepthComponent24);
                // While this framebuffer is bound, drawing goes into the texture and the depth
                // renderbuffer rather than the window.
                var framebuffer = new Framebuffer("offscreen");
                framebuffer.Bind(FramebufferTarget.Framebuffer);
                framebuffer.Texture2D_(texture, FramebufferAttachment.ColorAttachment0);
                framebuffer.Renderbuffer(FramebufferAttachment.DepthAttachment, depth);

                GL.Viewport(0, 0, size, size);
                GL.ClearColor(0f, 0f, 0f, 1f);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                program.Use();
                var color = new Vector4(0.2f, 0.8f, 0.4f, 1f);
                program.SetUniform("color", ref color);
                GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
                framebuffer.Release();
                var pixels = new byte[size * size * 4];
                texture.GetTexImage2D(0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
                // The index of pixel (32, 32) is (32 * 64 + 32) * 4 = 8320. That pixel lies inside
                // the triangle, so it should read 51 204 102 255, the uniform colour times 255.
                // Byte 0 belongs to the bottom-left pixel, which is outside the triangle and keeps
                // the clear colour 0 0 0 255.
                var centre = (size / 2 * size + size / 2) * 4;
                Console.WriteLine("centre RGBA {0} {1} {2} {3}", pixels[centre], pixels[centre + 1], pixels[centre + 2], pixels[centre + 3]);
                Console.WriteLine("corner RGBA {0} {1} {2} {3}", pixels[0], pixels[1], pixels[2], pixels[3]);

                // Every GL object is deleted while the window, and so its context, still exists.
                vao.Delete();
                buffer.Delete();
                framebuffer.Delete();
                depth.Delete();
                texture.Delete();
                program.Delete();
            }
        }
    }
}
