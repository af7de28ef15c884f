using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents two dimensional rectangle in 3D space.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(false)]
    public class Rectangle2D3D : Viewport3D
    {
        /// <summary>
        /// Initializes new instance of Rectangle2D3D class.
        /// </summary>
        public Rectangle2D3D()
        {
            // The camera is positioned on each arrange in SetupCamera, which only acts on a
            // PerspectiveCamera.
            this.Camera = new PerspectiveCamera();
            // White ambient light shows the material at full color, with no shading from a
            // direction.
            var light = new ModelVisual3D {Content = new AmbientLight(Colors.White)};
            this.Children.Add(light);
        }

        /// <summary>
        /// Gets the viewport visual at the specified index. If visual does not exist new one is added.
        /// </summary>
        /// <param name="index">Index of visual</param>
        /// <returns>Viewport visual at the specified index or new viewport visual if one does not exist.</returns>
        public Viewport2DVisual3D this[int index]
        {
            get
            {
                var col = Children.OfType<Viewport2DVisual3D>().ToList();
                // Only one viewport is appended, whatever the index. An index past the end returns
                // that new visual, not one at the requested position.
                if (col.Count <= index)
                {
                    return AddViewport();
                }

                return col[index];
            }
        }

        /// <summary>
        /// Gets the main viewport in canvas.
        /// </summary>
        public Viewport2DVisual3D Viewport2D
        {
            get
            {
                return this[0];
            }
        }

        /// <summary>
        /// Gets or sets the material used to paint the main viewport.
        /// </summary>
        public Material Material
        {
            get
            {
                return (Material)GetValue(MaterialProperty);
            }
            set
            {
                SetCurrentValue(MaterialProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the transformation applied to main viewport.
        /// </summary>
        public Transform3D Transform
        {
            get
            {
                return (Transform3D)GetValue(TransformProperty);
            }
            set
            {
                SetCurrentValue(TransformProperty, value);
            }
        }

        /// <summary>
        /// Identifies the Material dependency property.
        /// </summary>
        public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register("Material", typeof(Material), typeof(Rectangle2D3D), new UIPropertyMetadata(null, (s, e) =>
        {
            Rectangle2D3D self = (Rectangle2D3D)s;
            // Indexing at 0 creates the main viewport if none exists yet, so the property can be
            // set before any visual is added.
            self[0].Material = (Material)e.NewValue;
        }));
        /// <summary>
        /// Identifies the Transform dependency property.
        /// </summary>
        public static readonly DependencyProperty TransformProperty = DependencyProperty.Register("Transform", typeof(Transform3D), typeof(Rectangle2D3D), new UIPropertyMetadata(null, (s, e) =>
        {
            Rectangle2D3D self = (Rectangle2D3D)s;
            self[0].Transform = (Transform3D)e.NewValue;
        }));

        /// <summary>
        /// Arranges element using specified size.
        /// </summary>
        /// <param name="finalSize">Size for arrangement.</param>
        /// <returns>Size that was used in arrangement.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // A zero height gives an infinite or NaN aspect, which flows into both the camera and
            // the mesh.
            double aspect = finalSize.Width / finalSize.Height;
            SetupCamera(aspect);
            foreach (Viewport2DVisual3D child in Children.OfType<Viewport2DVisual3D>())
            {
                // The mesh is rebuilt for every viewport so its width tracks the new aspect ratio.
                child.Geometry = ConstructMesh(aspect);
            }
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Constructs the flat rectangle mesh for the specified aspect ratio.
        /// </summary>
        /// <param name="aspectRatio">Aspect ratio for width and height.</param>
        /// <returns>Constructed mesh.</returns>
        private MeshGeometry3D ConstructMesh(double aspectRatio)
        {
            // The quad spans x from -aspect to +aspect and y from -1 to 1 at z = 0. For a 800x400
            // size this is -2..2 by -1..1.
            MeshGeometry3D mesh = new MeshGeometry3D();
            var q = mesh.Positions;
            mesh.Positions = null;
            q.Add(new Point3D(-aspectRatio, 1, 0));
            q.Add(new Point3D(aspectRatio, 1, 0));
            q.Add(new Point3D(aspectRatio, -1, 0));
            q.Add(new Point3D(-aspectRatio, -1, 0));
            mesh.Positions = q;

            mesh.Normals.Add(new Vector3D(0, 0, 1));
            mesh.Normals.Add(new Vector3D(0, 0, 1));
            mesh.Normals.Add(new Vector3D(0, 0, 1));
            mesh.Normals.Add(new Vector3D(0, 0, 1));

            // Both triangles wind counter-clockwise when seen from +z, so their front faces point
            // at the camera.
            mesh.TriangleIndices = new Int32Collection(new int[] { 0, 3, 2, 0, 2, 1 });
            // Texture (0,0) is the top-left corner, so 2D content maps upright onto the quad.
            mesh.TextureCoordinates.Add(new Point(0, 0));
            mesh.TextureCoordinates.Add(new Point(1, 0));
            mesh.TextureCoordinates.Add(new Point(1, 1));
            mesh.TextureCoordinates.Add(new Point(0, 1));
            return mesh;
        }

        /// <summary>
        /// Sets up camera perspective.
        /// </summary>
        /// <param name="aspectRatio">Aspect ratio for camera.</param>
        private void SetupCamera(double aspectRatio)
        {
            var camera = Camera as PerspectiveCamera;
            if (camera == null)
                return;

            // WPF's PerspectiveCamera field of view is horizontal, so half of it, 30 degrees, is
            // the angle used below.
            camera.FieldOfView = 60;
            camera.LookDirection = new Vector3D(0, 0, -1);
            camera.UpDirection = new Vector3D(0, 1, 0);

            // The distance places the quad's half-width (aspect) at the edge of the view, so it
            // exactly fills the width. For aspect 2, d = 2 / tan(30°) ≈ 3.46.
            double d = aspectRatio / Math.Tan(Math.PI / 6);
            camera.Position = new Point3D(0, 0, d);
        }

        /// <summary>
        /// Adds viewport canvas.
        /// </summary>
        /// <returns>Returns added viewport canvas.</returns>
        private Viewport2DVisual3D AddViewport()
        {
            // This uses the current actual size, which before the first layout is 0/0 and gives
            // NaN. The next arrange replaces the geometry.
            Viewport2DVisual3D viewport2DVisual3D = new Viewport2DVisual3D
            {
                Geometry = ConstructMesh(ActualWidth/ActualHeight)
            };
            this.Children.Add(viewport2DVisual3D);
            return viewport2DVisual3D;
        }
    }
}
