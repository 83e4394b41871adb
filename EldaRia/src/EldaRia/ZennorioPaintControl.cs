/*
 * Shows a bitmap with the shapes stored in a DrawnImage, and lets the user add, insert, drag and
 * delete the points of one shape at a time with the mouse. It also derives tree measurements from
 * the crown and trunk shapes in world coordinates, and can overlay the strips chosen in an
 * EN1991CalculationsControl. Points move between image, client and world coordinates through the
 * Conv converter, which is rebuilt whenever DrawnImage is assigned. Editing runs from
 * StartEditing_CallFromUI, through the mouse handlers that change shapeBeingEdited, to
 * StopEditing_CallFromUI. Strip shading and border lines are cached in client coordinates, so they
 * are rebuilt when the selected strip changes or the control is resized.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using EldaRia.EN1991;
using PolygonLib;

namespace EldaRia
{
    class ZennorioPaintControl : UserControl
    {
        /// <summary>
        /// Backing field for DrawnImage; assign through the property so that Conv and the editing
        /// state are reset with it.
        /// </summary>
        private DrawnImage _drawnImage;
        /// <summary>
        /// Public delegate field, called at the end of every reset done by OnDrawnImageChanged,
        /// including the one in the constructor.
        /// </summary>
        public Action DrawnImageChanged;

        /// <summary>
        /// The single shape whose points the mouse handlers change; null means no shape is being
        /// edited.
        /// </summary>
        private DrawnShape shapeBeingEdited;
        private readonly StringRenderer stringRenderer = new StringRenderer(20);

        /// <summary>
        /// Index of the point nearest the mouse in the edited shape, refreshed on every mouse move
        /// while not dragging.
        /// </summary>
        private int? highlightedPointIndex;
        private int? draggedPointIndex;
        /// <summary>
        /// Becomes true once TrySetPoint succeeds during a drag and stays true until MouseUp, which
        /// uses it to tell a click on point 0 from a drag.
        /// </summary>
        private bool wasDragged;
        /// <summary>
        /// Where the add or insert marker is drawn, in image coordinates; null hides it.
        /// </summary>
        private Vector? mouseAddOrInsertIndicator_Image;

        /// <summary>
        /// Selected strip polygon in image coordinates, passed to each shape's draw call while
        /// strip highlighting is on.
        /// </summary>
        private Polygon currentStripPolygon_Image;
        /// <summary>
        /// Parts of the image rectangle lying outside the selected strip, in client coordinates,
        /// filled semi-transparent black.
        /// </summary>
        private readonly List<Polygon> currentStripShadePolygons = new List<Polygon>();
        /// <summary>
        /// Strip edges clipped to the left and right image edges, in client coordinates.
        /// </summary>
        private readonly List<(Vector first, Vector second)> currentStripBorderLines = new List<(Vector, Vector)>();
		private EN1991CalculationsControl _eN1991CalculationsControl;
        private bool _highlightCurrentStrip;
        private bool _enableStripTextRendering = true;

        private IContainer components;

        private static readonly Brush StripShadeBrush = new SolidBrush(Color.FromArgb(128, Color.Black));
        private static readonly Pen StripBorderPen = new Pen(Color.FromArgb(191, Color.White), 2);

        public ZennorioPaintControl()
        {
            // With no image set, this reset leaves Conv null and editing in its initial Add state.
            this.InitializeComponent();
            this.OnDrawnImageChanged();
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EditMode EditMode { get; set; }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DrawnImage DrawnImage
        {
            get { return this._drawnImage; }
            set
            {
                this._drawnImage = value;
                this.OnDrawnImageChanged();
            }
        }

        public CoordConverter Conv { get; private set; }

        /// <summary>
        /// Resets everything that depends on the old image, because point indices and the edited
        /// shape refer to it, and rebuilds Conv from the new image and this control.
        /// </summary>
        private void OnDrawnImageChanged()
        {
            this.Conv = this.DrawnImage == null ? null : new CoordConverter(this.DrawnImage, this);

            this.shapeBeingEdited = null;
            this.EditMode = EditMode.Add;
            this.highlightedPointIndex = null;
            this.draggedPointIndex = null;
            this.wasDragged = false;
            this.mouseAddOrInsertIndicator_Image = null;

            this.Invalidate();

            this.DrawnImageChanged?.Invoke();
        }

        private bool IsEditingAShape => this.shapeBeingEdited != null;

        private bool IsEditingShape(DrawnShape shape)
        {
            return ReferenceEquals(this.shapeBeingEdited, shape);
        }

        /// <summary>
        /// A Line shape stops taking new points once it has two; the other styles have no limit in
        /// this check.
        /// </summary>
        private bool CanAddToEditedShape
        {
            get
            {
                return this.IsEditingAShape
                       && (this.shapeBeingEdited.Style != DrawnShapeStyle.Line
                           || this.shapeBeingEdited.Points.Count < 2);
            }
        }

        public event Action<DrawnShape> EditingStarted;
        public event Action<DrawnShape> EditingStopped;

        public event Action<NumberInputForm> RefLengthFormInit;

        /// <summary>
        /// Clears the points of the edited shape but keeps it as the edited shape.
        /// </summary>
        public void RemoveCurrentShape_CallFromUI()
        {
            this.shapeBeingEdited?.Clear();
            this.Invalidate();
        }

        /// <summary>
        /// Throws unless the shape is one of DrawnImage.AllShapes, compared by reference, so an
        /// equal copy is rejected.
        /// </summary>
        public void StartEditing_CallFromUI(DrawnShape shape)
        {
            if (shape == null)
            {
                throw new ArgumentNullException(nameof(shape));
            }

            if (this.DrawnImage == null)
            {
                throw new InvalidOperationException();
            }

            if (!this.DrawnImage.AllShapes.Any(s => ReferenceEquals(s, shape)))
            {
                throw new ArgumentException("Unknown shape!");    
            }
            
            this.shapeBeingEdited = shape;
            
            this.EditingStarted?.Invoke(shape);

            this.Invalidate();
        }
        
        /// <summary>
        /// Clears the editing state before raising EditingStopped, so handlers already see no
        /// edited shape. Only when cancel is false does a reference length shape get its length
        /// dialog.
        /// </summary>
        public void StopEditing_CallFromUI(bool cancel)
        {
            if (!this.IsEditingAShape)
            {
                return;
            }

            var prevShape = this.shapeBeingEdited;
            this.shapeBeingEdited = null;
            this.mouseAddOrInsertIndicator_Image = null;

            if (prevShape is RefLengthShape refLengthShape && !cancel)
            {
                this.OnRefLengthEditingStopped(refLengthShape);
            }

            this.EditingStopped?.Invoke(prevShape);

            this.Invalidate();
        }

        /// <summary>
        /// Only the image's reference length shape is checked; outShape is set to it even when the
        /// mouse is not over its text.
        /// </summary>
        private bool TryFindShapeWithTextUnderMouse(MouseEventArgs e, out RefLengthShape outShape)
        {
            outShape = this.DrawnImage?.ReferenceLength;
            if (outShape == null)
            {
                return false;
            }

            var clientCoords = new Vector(e.X, e.Y);
            var imageCoords = this.Conv.ClientToImage(clientCoords);

            return outShape.IsInDisplayText(imageCoords);
        }

        /// <summary>
        /// Bounds are half-open: x = 0 is inside, x = Image.Width is outside.
        /// </summary>
        private bool IsInsideImage(Vector imageCoords)
        {
            return imageCoords.X >= 0
                   && imageCoords.Y >= 0
                   && imageCoords.X < this.DrawnImage.Image.Width
                   && imageCoords.Y < this.DrawnImage.Image.Height;
        }

        private void ZennorioPaintControl_Load(object sender, EventArgs e)
        {
            try
            {
                // Turns on double buffering with all painting done in the paint handler, so the
                // frequent Invalidate calls from mouse moves do not flicker.
                this.SetStyle(ControlStyles.UserPaint
                              | ControlStyles.AllPaintingInWmPaint
                              | ControlStyles.OptimizedDoubleBuffer, true);
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }
        
        private void ZennorioPaintControl_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                this.DrawTo(e.Graphics, bestQuality: false);
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }
        
        /// <summary>
        /// Renders the image, the shapes and the strip overlays onto any Graphics; bestQuality
        /// picks bicubic rather than bilinear scaling. The paint handler passes false.
        /// </summary>
        internal void DrawTo(Graphics g, bool bestQuality)
        {
            if (g == null)
            {
                throw new ArgumentNullException(nameof(g));
            }
            
            if (this.DrawnImage == null)
            {
                return;
            }

            // The client rectangle of the image comes from converting its two opposite corners and
            // taking the difference as the size.
            var imageClientTopLeft = this.Conv.ImageToClient(0, 0);
            var imageSize = this.Conv.ImageToClient(this.DrawnImage.Image.Width, this.DrawnImage.Image.Height)
                            - imageClientTopLeft;
            var imageRect = new Rectangle((Point)imageClientTopLeft, (Size)imageSize);

            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = bestQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            g.DrawImage(this.DrawnImage.Image, imageRect);

            // The edited shape is given int.MaxValue so it sorts last and is drawn above all
            // others; the rest keep Zorder order.
            var shapes = this.DrawnImage.AllShapes.OrderBy(s => this.IsEditingShape(s) ? int.MaxValue : s.Zorder);
            foreach (var shape in shapes)
            {
                // Shapes with no points are skipped entirely.
                if (shape.Points.Count <= 0)
                {
                    continue;
                }

                var isBeingEdited = this.IsEditingAShape && this.IsEditingShape(shape);
                if (!this.IsEditingAShape || isBeingEdited)
                {
                    shape.Draw_CallFromUI(g, this.Conv, this.stringRenderer, HighlightCurrentStrip_CallFromUI ? this.currentStripPolygon_Image : null, this.highlightedPointIndex, isBeingEdited, this.IsEditingAShape);
                }
                else
                {
                    // Another shape is being edited, so this one is drawn as not edited while the
                    // call is told that an edit is in progress.
                    shape.Draw_CallFromUI(g, this.Conv, this.stringRenderer, HighlightCurrentStrip_CallFromUI ? this.currentStripPolygon_Image : null, this.highlightedPointIndex, false, true);
                }
                
                // The add marker is hidden while a point is highlighted, because a click there
                // would grab that point rather than add one.
                if (isBeingEdited && this.mouseAddOrInsertIndicator_Image != null && this.highlightedPointIndex == null)
                {
                    shape.DrawAddOrInsertIndicator(g, this.Conv, this.mouseAddOrInsertIndicator_Image.Value);
                }
            }

            // Overlays are drawn after all shapes, so the shading darkens shapes outside the strip
            // as well.
            this.DrawShadeOutsideCurrentStrip_CallFromUI(g);
            this.DrawStripBorderLines(g);
            
            this.DrawCurrentStripSliceNames_CallFromUI(g);
        }

        /// <summary>
        /// Updates the add marker, drags or highlights points of the edited shape, and switches to
        /// a hand cursor over clickable reference length text when nothing is edited or
        /// highlighted.
        /// </summary>
        private void ZennorioPaintControl_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.DrawnImage == null)
                {
                    return;
                }

                var mouseLocation = this.Conv.ClientToImage(e.X, e.Y);

                if (this.EditMode == EditMode.Add && this.CanAddToEditedShape && this.IsInsideImage(mouseLocation))
                {
                    this.mouseAddOrInsertIndicator_Image = mouseLocation;
                }
                else
                {
                    this.mouseAddOrInsertIndicator_Image = null;
                }

                if (this.IsInsideImage(mouseLocation) && this.IsEditingAShape)
                {
                    if (this.draggedPointIndex != null)
                    {
                        // The OR keeps wasDragged true once any move has succeeded, even if a
                        // later TrySetPoint fails.
                        this.wasDragged = this.shapeBeingEdited.TrySetPoint(this.draggedPointIndex, mouseLocation) || this.wasDragged;
                    }
                    else
                    {
                        // Writes straight into highlightedPointIndex; the return value is not
                        // used.
                        this.shapeBeingEdited.TryGetNearestPointIndex(this.Conv, mouseLocation, out this.highlightedPointIndex);
                    }
                }
                else if (!IsEditingAShape && !HighlightCurrentStrip_CallFromUI)
                {
                    if (this.TryFindShapeWithTextUnderMouse(e, out var refLength) && refLength.DisplayTextClickable)
                    {
                        this.Cursor = Cursors.Hand;
                    }
                    else
                    {
                        this.Cursor = Cursors.Default;
                    }
                }

                this.Invalidate();
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }
        
        /// <summary>
        /// The cached pens and the strip overlays depend on the client scale, so all are rebuilt
        /// before repainting.
        /// </summary>
        private void ZennorioPaintControl_Resize(object sender, EventArgs e)
        {
            try
            {
                DrawnShape.ClearPenCache_CallFromUI();

                this.UpdateShadeOutsideCurrentStrip();
                this.UpdateStripBorderLines();
                
                this.Invalidate();
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }
        
        /// <summary>
        /// A right click always deletes the nearest point. In Add mode a press near an existing
        /// point starts dragging it; otherwise the new point is inserted near a line or appended,
        /// and then dragged so that a press and move places it.
        /// </summary>
        private void ZennorioPaintControl_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.DrawnImage == null || !this.IsEditingAShape)
                {
                    return;
                }

                var editMode = this.EditMode;
                if (e.Button == MouseButtons.Right)
                {
                    editMode = EditMode.Delete;
                }

                var mouseLocation = this.Conv.ClientToImage(e.X, e.Y);
                if (this.shapeBeingEdited.TryGetNearestPointIndex(this.Conv, mouseLocation, out var nearestPointIndex))
                {
                    if (editMode == EditMode.Delete)
                    {
                        this.shapeBeingEdited.TryRemovePoint(nearestPointIndex);
                    }
                    else if (editMode == EditMode.Add && this.IsInsideImage(mouseLocation))
                    {
                        this.draggedPointIndex = nearestPointIndex;
                    }
                }
                else if (editMode == EditMode.Add && this.CanAddToEditedShape && this.IsInsideImage(mouseLocation))
                {
                    if (this.shapeBeingEdited.IsCloseToLine(this.Conv, mouseLocation))
                    {
                        this.shapeBeingEdited.InsertPoint(this.Conv, mouseLocation, out var insertedPointIndex);
                        this.draggedPointIndex = insertedPointIndex;
                    }
                    else
                    {
                        this.shapeBeingEdited.AppendPoint(mouseLocation);
                        // Appended points go at the end, so their index is Count - 1.
                        this.draggedPointIndex = this.shapeBeingEdited.Points.Count - 1;
                    }
                }

                this.Invalidate();
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }
        
        /// <summary>
        /// Two cases are handled here. With no drag, no editing and no highlighting, a left click
        /// on reference length text opens the length dialog. A click on point 0 without moving it,
        /// once the shape has at least three points, closes the shape and stops editing.
        /// </summary>
        private void ZennorioPaintControl_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.DrawnImage == null)
                {
                    return;
                }

                if (this.draggedPointIndex == null
                    && !this.IsEditingAShape
                    && !HighlightCurrentStrip_CallFromUI
                    && e.Button == MouseButtons.Left
                    && this.TryFindShapeWithTextUnderMouse(e, out var shape))
                {
                    if (shape is RefLengthShape refLengthShape)
                    {
                        this.ShowReferenceLengthDialog(refLengthShape);
                    }
                }
                else if (this.draggedPointIndex == 0
                         && !this.wasDragged
                         && this.shapeBeingEdited?.Points?.Count >= 3)
                {
                    this.StopEditing_CallFromUI(cancel: false);
                }

                // Drag state is always cleared here, whichever branch ran.
                this.wasDragged = false;
                this.draggedPointIndex = null;
            }
            catch (Exception ex)
            {
                BiomechForm.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// RefLengthFormInit lets subscribers configure the form before the current length is
        /// filled in. After the modal dialog closes, any non-null value is written back as the
        /// length in meters.
        /// </summary>
        private void ShowReferenceLengthDialog(RefLengthShape shape)
        {
            using (var numberInputForm = new NumberInputForm())
            {
                this.RefLengthFormInit?.Invoke(numberInputForm);

                numberInputForm.Value = shape.IsLengthSet ? (decimal?)shape.LengthMeters : null;

                numberInputForm.ShowDialog(this);

                if (numberInputForm.Value != null)
                {
                    shape.LengthMeters = (double)numberInputForm.Value.Value;
                }
            }
        }

        /// <summary>
        /// Only a reference length with exactly two points gets the dialog.
        /// </summary>
        private void OnRefLengthEditingStopped(RefLengthShape shape)
        {
            if (shape?.Points?.Count != 2)
            {
                return;
            }

            this.ShowReferenceLengthDialog(shape);
        }

        /// <summary>
        /// True only when world coordinates are available and the tree height is not flagged as
        /// invalid.
        /// </summary>
        public bool CanCalculateEN1991
        {
            get
            {
                return this.CanCalculateTreeHeight && !this.HasInvalidTreeHeight(out _);
            }
        }
        
        /// <summary>
        /// Returns true only for a finite height that EN1991ImplStandard rejects. When world
        /// coordinates are missing, or the height is NaN or infinite, it returns false with the out
        /// value left at zero.
        /// </summary>
        internal bool HasInvalidTreeHeight(out UnitsNet.Length totalTreeHeight)
        {
            totalTreeHeight = UnitsNet.Length.Zero;

            if (!this.CanCalculateTreeHeight)
            {
                return false;
            }

            var treeHeight = this.GetTreeHeightInMeters();
            if (double.IsNaN(treeHeight)
                || double.IsInfinity(treeHeight))
            {
                return false;
            }

            totalTreeHeight = UnitsNet.Length.FromMeters(treeHeight);
            return !EN1991ImplStandard.IsValidTotalTreeHeight(totalTreeHeight);
        }

        internal bool CanCalculateTreeHeight => this.Conv?.CanConvertWorld == true;

        /// <summary>
        /// Height is the world Y of the highest crown polygon point minus the Y of the lowest trunk
        /// point: a crown top at 12.5 and a trunk bottom at 0.5 give 12.0. First throws
        /// InvalidOperationException if either shape has no points.
        /// </summary>
        public double GetTreeHeightInMeters()
        {
            if (!this.CanCalculateTreeHeight)
            {
                throw new InvalidOperationException();
            }

            var treeTopPt_World = this.DrawnImage.Crown.GetShapePolygon_World(this.Conv)
                                      .Points.OrderByDescending(pt => pt.Y)
                                      .First();
            var treeBottomPt_World = this.DrawnImage.Trunk.Points.Select(pt => this.Conv.ImageToWorld(pt))
                                                         .OrderBy(pt => pt.Y)
                                                         .First();

            var diff = treeTopPt_World - treeBottomPt_World;

            return diff.Y;
        }

        /// <summary>
        /// Unlike HasInvalidTreeHeight, this reports invalid when world coordinates are missing,
        /// when the crown has no center of mass (null becomes 0), and when the distance is zero or
        /// less.
        /// </summary>
        internal bool HasInvalidCrownCenterHeight(out UnitsNet.Length crownCenterHeight)
        {
            crownCenterHeight = UnitsNet.Length.Zero;

            if (!this.CanCalculateTreeHeight)
            {
                return true;
            }

            var crownCenterHeightMeters = this.GetCrownCenterHeightInMeters();
            if (crownCenterHeightMeters.GetValueOrDefault() <= 0)
            {
                return true;
            }

            crownCenterHeight = UnitsNet.Length.FromMeters(crownCenterHeightMeters.Value);
            return false;
        }

        /// <summary>
        /// Returns the straight-line distance, not the vertical one, from the lowest trunk point to
        /// the crown's center of mass. For example, offsets of 3 and 4 give 5.
        /// </summary>
        public double? GetCrownCenterHeightInMeters()
        {
            if (!this.CanCalculateTreeHeight)
            {
                throw new InvalidOperationException();
            }

            var centerOfMass_World = this.DrawnImage.Crown.GetShapePolygon_World(this.Conv).CenterOfMass();
            if (centerOfMass_World == null)
            {
                return null;
            }
            
            var treeBottomPt_World = this.DrawnImage.Trunk.Points.Select(pt => this.Conv.ImageToWorld(pt))
                                                         .OrderBy(pt => pt.Y)
                                                         .First();

            var diff = centerOfMass_World.Value - treeBottomPt_World;

            return diff.Length;
        }

        /// <summary>
        /// Measures the direction of the crown's center of mass from the world origin and returns
        /// its absolute deviation from vertical. A center at (1, 1) gives Atan2 = π/4 and a result
        /// of |π/2 − π/4| = π/4. A crown with fewer than three points returns null.
        /// </summary>
        public double? GetTreeTiltAngleRad()
        {
            if (this.DrawnImage == null
                || this.DrawnImage.Crown.Points.Count < 3
                || !this.CanCalculateEN1991)
            {
                return null;
            }
            
            var centerOfMass_World = this.DrawnImage.Crown.GetShapePolygon_World(this.Conv).CenterOfMass();
            if (centerOfMass_World == null)
            {
                return null;
            }
            
            var vector = centerOfMass_World.Value - new Vector(0, 0);
            var angle = Math.Atan2(vector.Y, vector.X);
            
            return Math.Abs(Math.PI*0.5 - angle);
        }

        /// <summary>
        /// Moves the SelectedStripChanged subscription from the old control to the new one, so a
        /// replaced control no longer triggers redraws.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EN1991CalculationsControl CalculationsControl_CallFromUI
        {
            get => this._eN1991CalculationsControl;
            set
            {
                if (this._eN1991CalculationsControl != null)
                {
                    this._eN1991CalculationsControl.SelectedStripChanged -=
                        this.EN1991CalculationsControl_SelectedStripChanged;
                }

                this._eN1991CalculationsControl = value;

                if (this._eN1991CalculationsControl != null)
                {
                    this._eN1991CalculationsControl.SelectedStripChanged +=
                        this.EN1991CalculationsControl_SelectedStripChanged;
                }
            }
        }

        /// <summary>
        /// Switching highlighting on ends any edit as confirmed, so a reference length shape still
        /// gets its dialog. Switching it off only repaints.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool HighlightCurrentStrip_CallFromUI
        {
            get => this._highlightCurrentStrip;
            set
            {
                if (this._highlightCurrentStrip == value)
                {
                    return;
                }

                this._highlightCurrentStrip = value;
                if (this._highlightCurrentStrip)
                {
                    this.StopEditing_CallFromUI(cancel: false);
                }
                else
                {
                    this.Invalidate();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EnableStripTextRendering_CallFromUI
        {
            get => this._enableStripTextRendering;
            set
            {
                if (this._enableStripTextRendering == value)
                {
                    return;
                }

                this._enableStripTextRendering = value;
                this.Invalidate();
            }
        }

        private void EN1991CalculationsControl_SelectedStripChanged(EN1991CalculationsControl.StripMetadata a)
        {
            this.UpdateShadeOutsideCurrentStrip();
            this.UpdateStripBorderLines();

            this.Invalidate();
        }

        /// <summary>
        /// The shading is the image rectangle minus the enlarged strip polygon, both in client
        /// coordinates. The image-space strip polygon is also kept so that shapes can use it.
        /// </summary>
        private void UpdateShadeOutsideCurrentStrip()
        {
            this.currentStripShadePolygons.Clear();
            this.currentStripPolygon_Image = null;

            var metadata = this.CalculationsControl_CallFromUI?.SelectedStrip_CallFromUI;
            if (metadata == null)
            {
                return;
            }

            var stripPolygon_World = this.Conv.GetOversizedStripPolygon_World(metadata.Strip);
            this.currentStripPolygon_Image = this.Conv.WorldToImage(stripPolygon_World);
            var currentStripPolygon_ClientCoords = this.Conv.ImageToClient(this.currentStripPolygon_Image);
            var imagePolygon_Client = this.Conv.ImageRectPoly_Client;

            this.currentStripShadePolygons.AddRange(imagePolygon_Client.PolygonDifference(currentStripPolygon_ClientCoords, 1000));
        }

        /// <summary>
        /// Builds, for each strip in order of distance from the tree bottom, the edge through its
        /// two highest world points. For the first strip it also adds the edge through its two
        /// lowest points. Each edge is clipped to vertical lines at the image's left and right
        /// client edges.
        /// </summary>
        private void UpdateStripBorderLines()
        {
            this.currentStripBorderLines.Clear();

            if (!this.CanCalculateEN1991)
            {
                return;
            }

            var strips = this.CalculationsControl_CallFromUI?.AllStrips_CallFromUI;
            if (strips == null || !strips.Any())
            {
                return;
            }

            // The horizontal edges come from lengths alone and are then centered in the client
            // width. An image 600 client pixels wide in an 800-pixel control gives move = 100, so
            // the edges fall at 100 and 700.
            var imageLeft = (int) Math.Ceiling(this.Conv.ImageToClientLength(0));
            var imageRight = (int) Math.Ceiling(this.Conv.ImageToClientLength(this.DrawnImage.Image.Width));
            var imageTreeWidth = imageRight - imageLeft;

            var move = (this.ClientSize.Width - imageTreeWidth) / 2;
            imageLeft += move;
            imageRight += move;

            // Vertical lines spanning the whole int range stand for the image sides.
            var imageLeftLine = (new Vector(imageLeft, int.MinValue), new Vector(imageLeft, int.MaxValue));
            var imageRightLine = (new Vector(imageRight, int.MinValue), new Vector(imageRight, int.MaxValue));

            var isFirst = true;

            foreach (var strip in strips.OrderBy(s => s.Strip.DistanceFromTreeBottom))
            {
                // Despite the name, this holds all polygon points, highest world Y first. Indexing
                // the first two and the last two needs at least two points.
                var firstTwoPoints = this.Conv.GetOversizedStripPolygon_World(strip.Strip).Points
                                         .OrderByDescending(pt => pt.Y)
                                         .Select(pt => this.Conv.ImageToClient(this.Conv.WorldToImage(pt)))
                                         .ToArray();

                {
                    (Vector pt1, Vector pt2) = (firstTwoPoints[0], firstTwoPoints[1]);
                    var intersections = LineIntersections((Point)pt1, (Point)pt2);
                    if (intersections != null)
                    {
                        this.currentStripBorderLines.Add(((Vector)intersections.Value.first, (Vector)intersections.Value.second));
                    }

                    if (isFirst)
                    {
                        var len = firstTwoPoints.Length;
                        (pt1, pt2) = (firstTwoPoints[len - 2], firstTwoPoints[len - 1]);
                        intersections = LineIntersections((Point)pt1, (Point)pt2);
                        if (intersections != null)
                        {
                            this.currentStripBorderLines.Add(((Vector)intersections.Value.first, (Vector)intersections.Value.second));
                        }

                        isFirst = false;
                    }
                }
            }

            (Point first, Point second)? LineIntersections(Point L1, Point L2)
            {
                var leftLineIntersection = Vector.LineIntersect((Vector)L1, (Vector)L2, imageLeftLine.Item1, imageLeftLine.Item2, false);
                if (leftLineIntersection == null)
                {
                    return null;
                }

                var rightLineIntersection = Vector.LineIntersect((Vector)L1, (Vector)L2, imageRightLine.Item1, imageRightLine.Item2, false);

                return rightLineIntersection == null ? ((Point, Point)?) null : ((Point)leftLineIntersection.Value, (Point)rightLineIntersection.Value);
            }
        }

        /// <summary>
        /// Uses the shade polygons cached by UpdateShadeOutsideCurrentStrip; they are not
        /// recomputed here.
        /// </summary>
        private void DrawShadeOutsideCurrentStrip_CallFromUI(Graphics g)
        {
            if (!this.HighlightCurrentStrip_CallFromUI)
            {
                return;
            }

            foreach (var shadePolygon in this.currentStripShadePolygons)
            {
                g.FillPolygon(StripShadeBrush, shadePolygon.Points.Select(pt => (PointF)pt).ToArray());
            }
        }
        
        private void DrawStripBorderLines(Graphics g)
        {
            if (!this.HighlightCurrentStrip_CallFromUI)
            {
                return;
            }

            foreach (var line in this.currentStripBorderLines)
            {
                g.DrawLine(StripBorderPen, (Point)line.first, (Point)line.second);
            }
        }

        /// <summary>
        /// Labels are drawn only when the selected strip is named "All parts". Each other strip
        /// then gets its name at the image's horizontal center, at the height of its polygon's
        /// center of mass. A strip polygon without a center of mass throws on .Value.
        /// </summary>
        private void DrawCurrentStripSliceNames_CallFromUI(Graphics g)
        {
            if (!this.HighlightCurrentStrip_CallFromUI
                || !this.EnableStripTextRendering_CallFromUI)
            {
                return;
            }

            var metadata = this.CalculationsControl_CallFromUI?.SelectedStrip_CallFromUI;
            if ((metadata?.Strip?.Slices?.Count ?? 0) == 0)
            {
                return;
            }

            if (metadata.Strip.Name == "All parts")
            {
                var strips = this.CalculationsControl_CallFromUI.AllStrips_CallFromUI.Where(strip => strip.Strip.Name != "All parts").ToArray();
                DrawnShape.SetupTextRendering(this.stringRenderer, this.Conv, 1.15);
                var x = this.DrawnImage.Image.Width / 2.0;
                foreach (var strip in strips)
                {
                    var centerOfMass_World = this.Conv.GetOversizedStripPolygon_World(strip.Strip).CenterOfMass();
                    var centerOfMass_Image = this.Conv.WorldToImage(centerOfMass_World.Value);
                    this.DrawStripText(g, strip.Strip.Name, new Vector(x, centerOfMass_Image.Y));
                }
            }
        }

        /// <summary>
        /// Blank text or a missing position draws nothing; the position is converted from image to
        /// client coordinates before rendering.
        /// </summary>
        private void DrawStripText(Graphics g, string text, Vector? textCenter_Image)
        {
            if (string.IsNullOrWhiteSpace(text)
                || textCenter_Image == null)
            {
                return;
            }
            
            var clientCoords = this.Conv.ImageToClient(textCenter_Image.Value);

            this.stringRenderer.DrawText(g, text, false, (PointF)clientCoords, out _);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires every mouse, paint, load and resize handler; AutoScaleMode is None, so the control
        /// is not rescaled for DPI or font changes.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.Name = "ZennorioPaintControl";
            this.Size = new Size(800, 450);
            this.Load += new EventHandler(this.ZennorioPaintControl_Load);
            this.Paint += new PaintEventHandler(this.ZennorioPaintControl_Paint);
            this.MouseDown += new MouseEventHandler(this.ZennorioPaintControl_MouseDown);
            this.MouseMove += new MouseEventHandler(this.ZennorioPaintControl_MouseMove);
            this.MouseUp += new MouseEventHandler(this.ZennorioPaintControl_MouseUp);
            this.Resize += new EventHandler(this.ZennorioPaintControl_Resize);
            this.ResumeLayout(false);
        }
    }
}
