/*
 * Ordered collection of graph nodes in which the first node added becomes StartNode. AddNode
 * ignores a node already in the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MarineLib.Data.Processing
{
    /// <summary>
    /// SPGraph
    /// 
    /// Has definition of all nodes in the graph (nodeList). startNode points to head of list.
    /// </summary>
    public class SPGraph
    {
        private List<SPNode> nodeList;
        private List<PointF> nodePositions;
        private SPNode startNode;
        
        public List<SPNode> NodeList
        {
            get { return nodeList; }
        }

        public SPNode StartNode
        {
            get { return startNode; }
        }

        public SPGraph()
        {
            nodeList = new List<SPNode>();
        }

        public void AddNode(SPNode node)
        {
            // StartNode is assigned only while it is null, so later additions leave it unchanged.
            if (startNode == null)
                startNode = node;

            if (!nodeList.Contains(node))
            {
                nodeList.Add(node);
            }
        }        

        public SPNode SelectNodeByPosition(Point position, int width, int height)
        {
            // The editor draws nodes in list order, so checking from the end picks the node drawn
            // on top where nodes overlap.
            for (int i = nodeList.Count - 1; i >= 0; --i)
            {
                if (nodeList[i].SelectNodeByPosition(position, width, height))
                    return nodeList[i];
            }

            return null;
        }
    }
}
