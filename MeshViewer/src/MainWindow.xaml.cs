/*
 * A WPF window that loads a mesh file into a 3D viewport and lets the user put a diffuse and an
 * emissive image texture on it. Loading a mesh rebuilds the viewport from the visuals captured at
 * construction, turns the parsed vertices and triangles into WPF geometry and gives it a gray
 * gradient. The two texture handlers each replace one of the shared material fields, then rebuild
 * a MaterialGroup from both and apply it to the current model if there is one. A mesh load resets
 * both fields, so textures chosen earlier are dropped.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using TQ.Mesh;

namespace MeshViewer {
    public partial class MainWindow : Window {
        /// <summary>
        /// Visuals declared in XAML, restored after each Clear so that only the previous mesh
        /// visual is removed.
        /// </summary>
        readonly Visual3D[] persistent3D;

        /// <summary>
        /// Last diffuse and emissive materials, shared by all three handlers so each texture load
        /// can combine with the other.
        /// </summary>
        DiffuseMaterial diffuse;
        EmissiveMaterial emissive;
        /// <summary>
        /// Null until a mesh loads; the texture handlers only assign materials when it is set.
        /// </summary>
        GeometryModel3D model;

        public MainWindow() {
            InitializeComponent();
            // Runs after InitializeComponent so the XAML children exist; ToArray takes a copy, so
            // clearing the viewport later leaves it intact.
            this.persistent3D = this.viewport.Children.ToArray();
        }
        void loadMesh(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                CheckFileExists = true,
                DefaultExt = ".msh",
                DereferenceLinks = true,
                ValidateNames = true,
            };
            if (dialog.ShowDialog(this) == true) {
                var fileName = dialog.FileName;
                Mesh mesh;
                // A failed read or parse returns silently and leaves the current view as it was.
                try { mesh = Mesh.Parse(File.ReadAllBytes(fileName), 0, -1); }
                catch { return; }
                var group = new Model3DGroup();
                var geometry = new GeometryModel3D();
                var visual = new ModelVisual3D {
                    Content = group
                };
                this.viewport.Children.Clear();
                foreach (var v in this.persistent3D) {
                    this.viewport.Children.Add(v);
                }
                // All three collections follow the vertex order, so index i names the same vertex
                // in each.
                var meshgeometry = new MeshGeometry3D {
                    Normals = new Vector3DCollection(mesh.Vertices.Select(x => x.Normal).Select(x => new Vector3D(x[0], x[1], x[2]))),
                    Positions = new Point3DCollection(mesh.Vertices.Select(x => x.Position).Select(x => new Point3D(x[0], x[1], x[2]))),
                    TextureCoordinates = new PointCollection(mesh.Vertices.Select(x => x.UV).Select(x => new Point(x[0], x[1]))),
                };
                // Length of a 2D array counts every element, so this reserves room for all
                // indices. Each triangle row is pushed as columns 2, 1, 0, so (a, b, c) becomes
                // (c, b, a), flipping which side WPF treats as front.
                var indices = new Int32Collection(mesh.Triangles.Length);
                for (int i = 0; i < mesh.Triangles.GetLength(0); i++) {
                    for(int j = 2; j >= 0; j--) {
                        indices.Add(mesh.Triangles[i, j]);
                    }
                }
                meshgeometry.TriangleIndices = indices;
                geometry.Geometry = meshgeometry;
                // The brush is mapped through the texture coordinates, so shading runs from dark
                // gray at U = 0 to white at U = 1.
                var material = new DiffuseMaterial(new LinearGradientBrush {
                    StartPoint = new Point(0, 0.5),
                    EndPoint = new Point(1, 0.5),
                    GradientStops = {
                        new GradientStop(Colors.DarkGray, 0),
                        new GradientStop(Colors.White, 1),
                    },
                });
                this.model = geometry;
                geometry.Material = material;
                // Setting the same material on the back keeps both sides visible whatever the
                // winding.
                geometry.BackMaterial = material;
                // Resets the shared fields so later texture loads combine with this gradient, and
                // any earlier emissive texture is dropped.
                diffuse = material;
                emissive = null;
                group.Children.Add(geometry);
                visual.Content = group;
                viewport.Children.Add(visual);
                viewport.InvalidateVisual();
            }
        }
        void loadTexture(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                CheckFileExists = true,
                DereferenceLinks = true,
                ValidateNames = true,
            };
            if (dialog.ShowDialog(this) == true) {
                BitmapDecoder decoder;
                // OnLoad decodes the whole image at once, so the file is closed right after.
                using (var stream = File.OpenRead(dialog.FileName)) {
                    // OnLoad decodes fully before the using block closes the stream; a decode
                    // failure returns without changing materials.
                    try { decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
                    catch { return; }
                }
                // With Absolute units the default viewport spans one texture-coordinate unit, so
                // UVs outside 0 to 1 repeat the image mirrored.
                var brush = new ImageBrush(decoder.Frames[0]) {
                    TileMode = TileMode.FlipXY,
                    ViewportUnits = BrushMappingMode.Absolute,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                };
                diffuse = new DiffuseMaterial(brush);
                var group = new MaterialGroup();
                // The group holds the diffuse layer first, then the emissive one if it has been
                // loaded.
                if (diffuse != null) { group.Children.Add(diffuse); }
                if (emissive != null) { group.Children.Add(emissive); }
                if (model != null) {
                    model.Material = group;
                    model.BackMaterial = group;
                }
            }
        }
        void loadEmissive(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                CheckFileExists = true,
                DereferenceLinks = true,
                ValidateNames = true,
            };
            if (dialog.ShowDialog(this) == true) {
                BitmapDecoder decoder;
                // OnLoad decodes the whole image at once, so the file is closed right after.
                using (var stream = File.OpenRead(dialog.FileName)) {
                    try { decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
                    catch { return; }
                }
                var brush = new ImageBrush(decoder.Frames[0]) {
                    TileMode = TileMode.FlipXY,
                    ViewportUnits = BrushMappingMode.Absolute,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                };
                // Only the emissive layer changes; the current diffuse layer, gradient or texture,
                // is kept beneath it.
                emissive = new EmissiveMaterial(brush);
                var group = new MaterialGroup();
                if (diffuse != null) { group.Children.Add(diffuse); }
                if (emissive != null) { group.Children.Add(emissive); }
                if (model != null) {
                    model.Material = group;
                    model.BackMaterial = group;
                }
            }
        }
    }
}
