/*
 * Control for laying out the nodes of an SPGraph with the mouse. Node positions are fractions of
 * the control's size, so each mouse location is divided by Width and Height before use. A right
 * release opens a menu that adds an arithmetic or filter node at the release point or removes the
 * node picked by the right press; a left drag moves the picked node by the pointer's change since
 * the last recorded position. OnPaint draws a lead-in line and every node.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MarineLib.Data.Processing
{
    public class SPGraphEditor : Control
    {
        private SPGraph spGraph;
        
        /// <summary>
        /// start and end are the fixed left-middle and right-middle anchors in fractional
        /// coordinates.
        /// </summary>
        private PointF start;
        private PointF end;

        private SPNode selectedNode;

        /// <summary>
        /// Last pointer location in pixels: the anchor for drag deltas and the place where
        /// menu-added nodes appear.
        /// </summary>
        private System.Drawing.Point prevMousePosition;
        /// <summary>
        /// These flags ignore repeat presses of the same button until its release.
        /// </summary>
        private bool leftMouseDown = false;
        private bool rightMouseDown = false;

        private IContainer components;

        public SPGraph SPGraph
        {
            get { return spGraph; }
            set { spGraph = value; }
        }

        public SPGraphEditor()
        {
            spGraph = new SPGraph();
            start = new PointF(0.0f, 0.5f);
            end = new PointF(1.0f, 0.5f);
            selectedNode = null;
            DoubleBuffered = true;
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;

            Point drawStart = new Point((int)(start.X * Width), (int)(start.Y * Height));
            Point drawEnd = new Point((int)(end.X * Width), (int)(end.Y * Height));

            // With no nodes a single line spans from start to end; otherwise the line runs from
            // start to the start node and the nodes are drawn over it in list order.
            if (spGraph.StartNode == null)
            {
                g.DrawLine(Pens.Black, drawStart, drawEnd);
            }
            else
            {
                SPNode node = spGraph.StartNode;

                Point pos = new Point((int)(node.Position.X * Width), (int)(node.Position.Y * Height));
                g.DrawLine(Pens.Black, drawStart, pos);

                List<SPNode> nodes = spGraph.NodeList;

                for (int i = 0; i < nodes.Count; ++i)
                {
                    node = nodes[i];
                    node.Draw(g, this.Width, this.Height);
                }
            }
            
            base.OnPaint(pe);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if (!rightMouseDown)
                {
                    rightMouseDown = true;
                    // A right press selects as a left press does, so the menu can offer Remove Node.
                    selectedNode = spGraph.SelectNodeByPosition(e.Location, Width, Height);
                }
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (!leftMouseDown)
                {
                    leftMouseDown = true;
                    prevMousePosition = e.Location;

                    // Selection is null when the press misses every node.
                    selectedNode = spGraph.SelectNodeByPosition(e.Location, Width, Height);
                }
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                ContextMenu menu = new ContextMenu();
                menu.MenuItems.Add("Add Arithmetic Operation", 
                    new EventHandler(OnMenuClick));
                menu.MenuItems.Add("Add Filter", new EventHandler(OnMenuClick));

                // Offered only when the right press was on a node.
                if (selectedNode != null)
                {
                    menu.MenuItems.Add("Remove Node", new EventHandler(OnMenuClick));
                }

                // The release point becomes the spot for an added node; a release at (200, 150) in
                // an 800×600 control places it at (0.25, 0.25).
                prevMousePosition = e.Location;
                menu.Show(this, e.Location);
                rightMouseDown = false;
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // After a drag, prevMousePosition holds the last move location, so only the
                // distance since that move is added here.
                if (selectedNode != null)
                {
                    PointF mousePos = new PointF((float)e.X / (float)Width, 
                        (float)e.Y / (float)Height);
                    PointF prevPos = new PointF((float)prevMousePosition.X / (float)Width,
                        (float)prevMousePosition.Y / (float)Height);
                    
                    selectedNode.Position = new PointF(selectedNode.Position.X + 
                        (mousePos.X - prevPos.X), selectedNode.Position.Y +
                        (mousePos.Y - prevPos.Y));
                    Invalidate();
                }

                leftMouseDown = false;
                // Clearing the selection on left release means the menu's Remove Node works on the
                // node picked by the right press.
                selectedNode = null;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (selectedNode != null)
                {
                    PointF mousePos = new PointF((float)e.X / (float)Width,
                        (float)e.Y / (float)Height);
                    PointF prevPos = new PointF((float)prevMousePosition.X / (float)Width,
                        (float)prevMousePosition.Y / (float)Height);
                    
                    // The change is measured in fractions: moving 80 pixels right in an
                    // 800-pixel-wide control adds 0.1 to Position.X.
                    selectedNode.Position = new PointF(selectedNode.Position.X +
                        (mousePos.X - prevPos.X), selectedNode.Position.Y +
                        (mousePos.Y - prevPos.Y));
                    // Moving the anchor after each step keeps the same distance from being added
                    // twice.
                    prevMousePosition = e.Location;

                    Invalidate();
                }
            }
            base.OnMouseMove(e);
        }

        private void OnMenuClick(object sender, EventArgs e)
        {
            // All items share this handler and are told apart by their text, which must match the
            // strings used when the menu was built.
            string s = ((MenuItem)sender).Text;

            if (s == "Add Arithmetic Operation")
            {
                ArithmeticOpNode arithmeticOp = new ArithmeticOpNode();

                arithmeticOp.Position = new PointF((float)prevMousePosition.X / (float)Width, 
                    (float)prevMousePosition.Y / (float)Height);

                spGraph.AddNode(arithmeticOp);
            }
            else if (s == "Add Filter")
            {
                FilterNode filter = new FilterNode();
                filter.Position = new PointF((float)prevMousePosition.X / (float)Width,
                    (float)prevMousePosition.Y / (float)Height);

                spGraph.AddNode(filter);
            }
            else if (s == "Remove Node")
            {
                // Removes the node picked by the right press that opened the menu.
                spGraph.NodeList.Remove(selectedNode);
                selectedNode = null;
            }

            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
