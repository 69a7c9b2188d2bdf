/*
 * Presents one OpenVR overlay, either a regular overlay or a dashboard overlay, as a panel in a
 * parent/child tree, and pushes every property change straight to that overlay. `Texture`,
 * `RenderRectangle` and `SharpnessMultiplier` together decide which part of the texture is shown
 * and which areas take clicks. Because of that, each of their setters recomputes the texture
 * bounds and the intersection mask. `RenderRectangle` and the transform scale also set the
 * physical width. Mouse events come back with Y flipped into texture coordinates, and a controller
 * hit point is found by casting a ray from the controller's "tip" component. `Dispose` detaches
 * the panel, closes any handle it created and releases the overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows.Forms;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.FixedOpenVRInterop.OOP;
using SOLBETEC.IPC;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Extensions;
using SOLBETEC.Service.Utilities;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Win32;
using Device = SharpDX.Direct3D11.Device;
using Matrix = System.Numerics.Matrix4x4;
using Vector3 = System.Numerics.Vector3;
using Application = System.Windows.Forms.Application;
using ResourceOptionFlags = SharpDX.Direct3D11.ResourceOptionFlags;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace SOLBETEC.Service.Systems.StationUI
{
    internal sealed class OverlayPanel : IDisposable
    {
        /// <summary>
        /// Forms part of the overlay key, so two panels with the same Id map to the same key.
        /// </summary>
        public readonly string Id;
        private PanelUsage _usage;
        private OverlayPanel _parent;
        private Transform _transform;
        private RectangleF _renderRectangle;
        private IEnumerable<RectangleF> _collisionRectangles;
        private Texture2D _texture;
        private IntPtr _textureHandle;
        /// <summary>
        /// True only when the handle came from `CreateSharedHandle`; only such handles are closed
        /// by this panel, never a handle read from `SharedHandle` or a native pointer.
        /// </summary>
        private bool _wasTextureHandleCreated;
        /// <summary>
        /// Number of texels per render-rectangle unit: the texture is this many times larger than
        /// the rectangle coordinates.
        /// </summary>
        private float _sharpnessMultiplier = 1;

        private readonly List<OverlayPanel> _children = new List<OverlayPanel>();

        public PanelUsage Usage
        {
            get { return _usage; }
            set
            {
                _usage = value;

                // Launcher panels are kept out of the dashboard, only Dashboard panels get a
                // dashboard tab, and the interactive flag is set on every usage.
                Overlay.SetFlagEnabled(VROverlayFlags.VisibleInDashboard, _usage != PanelUsage.Launcher);
                Overlay.SetFlagEnabled(VROverlayFlags.NoDashboardTab, _usage != PanelUsage.Dashboard);
                Overlay.SetFlagEnabled(VROverlayFlags.MakeOverlaysInteractiveIfVisible, true);
            }
        }
        public bool IsVisible
        {
            get { return Overlay.IsVisible; }
            set { Overlay.IsVisible = value; }
        }
        public bool IsCurrentlyInteractedWith => Overlay.IsHoverTarget;
        public float SharpnessMultiplier
        {
            get { return _sharpnessMultiplier; }
            set
            {
                // Near-equal values are ignored so the mask and bounds are not sent again for no
                // change.
                if (Math.Abs(_sharpnessMultiplier - value) < float.Epsilon) return;

                _sharpnessMultiplier = value;

                UpdateIntersectionMask();
                UpdateTextureBounds();
            }
        }

        public OverlayPanel Parent
        {
            get { return _parent; }
            set
            {
                if (_parent == value) return;

                // Keeps both children lists consistent; assigning null only detaches the panel.
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);

                Overlay.Parent = value?.Overlay;
            }
        }
        public IReadOnlyList<OverlayPanel> Children => _children;
        public Transform Transform
        {
            get { return _transform; }
            set
            {
                _transform = value;

                var translation = Matrix.CreateTranslation(_transform.Position.ToNumerics());
                // Rotation X is passed as yaw, Y as pitch and Z as roll.
                var rotation = Matrix.CreateFromYawPitchRoll(_transform.Rotation.X, _transform.Rotation.Y, _transform.Rotation.Z);

                // With System.Numerics row vectors, `rotation * translation` rotates first and
                // then moves. Dashboard overlays are not positioned, but their width is still
                // updated.
                if (!(Overlay is DashboardOverlay)) Overlay.Transform = (rotation * translation).ToHmdMatrix34();

                UpdateWidthInMeters();
            }
        }
        public RectangleF RenderRectangle
        {
            get { return _renderRectangle; }
            set
            {
                _renderRectangle = value;

                UpdateWidthInMeters();

                UpdateIntersectionMask();
                UpdateTextureBounds();
            }
        }
        public IEnumerable<RectangleF> CollisionRectangles
        {
            get { return _collisionRectangles; }
            set
            {
                // Stored as an array copy, so later changes to the caller's sequence do not reach
                // the mask.
                _collisionRectangles = value?.ToArray();

                UpdateIntersectionMask();
            }
        }
        public VROverlayInputMethod InputMethod
        {
            get { return Overlay.InputMethod; }
            set { Overlay.InputMethod = value; }
        }
        public Texture2D Texture
        {
            get { return _texture; }
            set
            {
                _texture = value;

                // Closes a handle this panel created for the previous texture before it is
                // replaced.
                if (_textureHandle != IntPtr.Zero & _wasTextureHandleCreated) CloseHandle(_textureHandle);
                _wasTextureHandleCreated = false;

                if (_texture == null)
                {
                    Overlay.UpdateTexture(null);
                    return;
                }

                // Chooses how the runtime gets the texture: legacy shared textures pass their
                // existing shared handle; NT-handle keyed-mutex textures get a new read-only
                // handle that must be closed later; any other texture passes its raw pointer.
                bool hasProcessCanReadTextureFlag = _texture.Description.OptionFlags.HasFlag(ResourceOptionFlags.Shared);
                bool hasProcessCanReadWriteTextureFlag = _texture.Description.OptionFlags.HasFlag(ResourceOptionFlags.SharedNthandle) && _texture.Description.OptionFlags.HasFlag(ResourceOptionFlags.SharedKeyedmutex);

                if (hasProcessCanReadTextureFlag)
                {
                    using (var texture2D = _texture.QueryInterface<SharpDX.DXGI.Resource>())
                        _textureHandle = texture2D.SharedHandle;
                }
                else if (hasProcessCanReadWriteTextureFlag)
                {
                    using (var texture2D = _texture.QueryInterface<Resource1>())
                    {
                        _textureHandle = texture2D.CreateSharedHandle(null, SharedResourceFlags.Read);
                        _wasTextureHandleCreated = true;
                    }
                }
                else _textureHandle = _texture.NativePointer;

                // Either kind of shared handle is declared as a DXGI shared handle, and only a raw
                // pointer is declared as DirectX.
                Overlay.UpdateTexture(new Texture_t
                {
                    handle = _textureHandle,
                    eType = (hasProcessCanReadTextureFlag || hasProcessCanReadWriteTextureFlag) ? ETextureType.DXGISharedHandle : ETextureType.DirectX,
                    eColorSpace = EColorSpace.Auto
                });

                // Mouse coordinates are scaled to the texture's pixel size, so events arrive in
                // texels.
                Overlay.MouseScale = new HmdVector2_t { v0 = _texture.Description.Width, v1 = _texture.Description.Height };

                UpdateIntersectionMask();
                UpdateTextureBounds();
            }
        }
        public OverlayBase Overlay { get; private set; }

        public OverlayPanel(string id, string name = null, bool isDashboardOverlay = false)
        {
            Id = id;
            var overlayKey = Application.CompanyName + ".overlay." + id;
            name = name ?? Application.CompanyName + " Overlay " + id;
            Overlay = !isDashboardOverlay ? (OverlayBase)new Overlay(overlayKey, name) : new DashboardOverlay(overlayKey, name);
            // Sets an identity transform through the property, which also computes the width; the
            // render rectangle is still empty here, so the width starts at 0.
            Transform = new Transform
            {
                Position = new SOLBETEC.IPC.Vector3 { X = 0, Y = 0, Z = 0 },
                Rotation = new SOLBETEC.IPC.Vector3 { X = 0, Y = 0, Z = 0 },
                Scale = new SOLBETEC.IPC.Vector3 { X = 1, Y = 1, Z = 1 }
            };
        }

        public void Dispose()
        {
            // A second `Dispose` throws because `Overlay` is already null.
            if (Overlay == null) throw new ObjectDisposedException(GetType().FullName);

            Parent = null;
            _texture = null;
            if (_textureHandle != IntPtr.Zero & _wasTextureHandleCreated) CloseHandle(_textureHandle);
            Overlay?.Dispose();
            Overlay = null;
            _collisionRectangles = null;
        }

        public IEnumerable<OverlayBase.MouseEvent> PollMouseEvents()
        {
            return Overlay.PollMouseEvents().Select((OverlayBase.MouseEvent @event) =>
            {
                // Flips Y from the overlay's bottom-up axis; for example, with height 1024 an
                // event at Y 100 becomes 924. The flip happens lazily, when the result is
                // enumerated.
                if (_texture != null) @event.Y = _texture.Description.Height - @event.Y;

                return @event;
            });
        }
        
        public Vector3? GetIntersectionWithController(uint controllerDeviceIndex)
        {
            var controllerState = new VRControllerState_t();
            var controllerPose = new TrackedDevicePose_t();

            // A null `OpenVR.System` throws, while a failed state query returns null because the
            // controller has no usable pose.
            var gotState = OpenVR.System?.GetControllerStateWithPose(ETrackingUniverseOrigin.TrackingUniverseStanding, controllerDeviceIndex, ref controllerState, ref controllerPose);
            if (!gotState.HasValue) throw new OpenVRException(nameof(OpenVR.System));
            if (!gotState.Value) return null;

            var controllerToAbsoluteTransformMatrix = controllerPose.mDeviceToAbsoluteTracking.ToMatrix4x4();
            // The buffer holds the largest string OpenVR can return for a property.
            var renderModelName = new StringBuilder((int)OpenVR.k_unMaxPropertyStringSize);
            var propertyError = ETrackedPropertyError.TrackedProp_Success;

            var renderModelNameLength = OpenVR.System?.GetStringTrackedDeviceProperty(controllerDeviceIndex, ETrackedDeviceProperty.Prop_RenderModelName_String, renderModelName, OpenVR.k_unMaxPropertyStringSize, ref propertyError);
            if (!renderModelNameLength.HasValue) throw new OpenVRException(nameof(OpenVR.System));
            OpenVRException.ThrowIfNecessary(propertyError, $"Tried getting the render model name of the controller with device index '{controllerDeviceIndex}'.");

            var controllerModeState = new RenderModel_ControllerMode_State_t();
            var trackingTipProperties = new RenderModel_ComponentState_t();

            // Uses the render model's "tip" component; a model without a usable tip gives no ray
            // and returns null.
            var gotComponentState = OpenVR.RenderModels?.GetComponentState(renderModelName.ToString(), "tip", ref controllerState, ref controllerModeState, ref trackingTipProperties);
            if (!gotComponentState.HasValue) throw new OpenVRException(nameof(OpenVR.RenderModels));
            if (!gotComponentState.Value) return null;

            // Combines the controller's pose in standing space with the tip's local offset, which
            // puts the ray origin at the tip.
            var trackingToPenMatrix = controllerToAbsoluteTransformMatrix *  trackingTipProperties.mTrackingToComponentLocal.ToMatrix4x4();
            var controllerOrigin = trackingToPenMatrix.Translation;
            // The direction is the tip's -Z axis in standing space, found by transforming the
            // points -Z and the origin and taking their difference, then normalizing it.
            var intersectionDirection = Vector3.Normalize(Vector3.Transform(-Vector3.UnitZ, trackingToPenMatrix) - Vector3.Transform(Vector3.Zero, trackingToPenMatrix));

            var intersections = Overlay.GetIntersection(new VROverlayIntersectionParams_t()
            {
                vSource = controllerOrigin.ToHmdVector3(),
                vDirection = intersectionDirection.ToHmdVector3(),
                eOrigin = ETrackingUniverseOrigin.TrackingUniverseStanding
            });

            // Null when the ray misses the overlay.
            return intersections?.vPoint.ToVector3();
        }
        
        private void UpdateWidthInMeters()
        {
            // Treats rectangle units as thousandths of a metre scaled by X; for example, width
            // 1500 at scale 2 gives 3 m.
            Overlay.WidthInMeters = _renderRectangle.Width / 1000 * _transform.Scale.X;
        }

        private void UpdateTextureBounds()
        {
            if (_texture == null) return;

            // Converts the rectangle to UV by dividing by the texture size in rectangle units; for
            // a texture 2000 wide, multiplier 2 and X 250 to Right 750, this gives u 0.25 to 0.75.
            Overlay.TextureBounds = new VRTextureBounds_t
            {
                uMin = _renderRectangle.X / (_texture.Description.Width / _sharpnessMultiplier),
                vMin = _renderRectangle.Y / (_texture.Description.Height / _sharpnessMultiplier),
                uMax = _renderRectangle.Right / (_texture.Description.Width / _sharpnessMultiplier),
                vMax = _renderRectangle.Bottom / (_texture.Description.Height / _sharpnessMultiplier)
            };
        }

        private void UpdateIntersectionMask()
        {
            // Without both a texture and collision rectangles, the mask is cleared and the whole
            // overlay takes hits.
            if (_texture == null | _collisionRectangles == null)
            {
                Overlay.UpdateIntersectionMask(null);
                return;
            }

            Overlay.UpdateIntersectionMask(_collisionRectangles.Select(collisionRectangle =>
            {
                // Scales each rectangle into texel space; for example, (10, 20, 100×50) at
                // multiplier 2 becomes (20, 40, 200×100).
                var rectangle = new IntersectionMaskRectangle_t
                {
                    m_flTopLeftX = collisionRectangle.X * _sharpnessMultiplier,
                    m_flTopLeftY = collisionRectangle.Y * _sharpnessMultiplier,
                    m_flWidth = collisionRectangle.Width * _sharpnessMultiplier,
                    m_flHeight = collisionRectangle.Height * _sharpnessMultiplier
                };
                return new VROverlayIntersectionMaskPrimitive_t
                {
                    m_nPrimitiveType = EVROverlayIntersectionMaskPrimitiveType.OverlayIntersectionPrimitiveType_Rectangle,
                    m_Primitive = new VROverlayIntersectionMaskPrimitive_Data_t
                    {
                        m_Rectangle = rectangle
                    }
                };
            }));
        }

        /// <summary>
        /// Win32 `CloseHandle`, used only for the NT handles this panel creates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
