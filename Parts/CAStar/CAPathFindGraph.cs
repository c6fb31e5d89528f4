/*
 * Searches a coarse route between regions of the shared CAPathGrid. It starts from the cell under
 * the start position and expands jump points instead of single cells, stopping at the first node
 * that lies in the end cell's region. The next node is the one in the open list with the smallest
 * jCost, and no cost is accumulated, so the result is a chain of jump-point positions linked
 * through their parent fields. openSet and closeSet are instance fields that every call clears and
 * reuses, so calls on the singleton must not overlap. generateGraph walks the parent links back
 * and returns the positions in travel order, or null when nothing was found.
 */
using System.Collections.Generic;
using UnityEngine;
using CAStar;

namespace CAStar {
    // 寻路,如需改写则继承这个类
    public class CAPathFindGraph
    {
        private static CAPathFindGraph g_instance;

        private List<NodeItem> openSet = new List<NodeItem>();
        private Dictionary<int,NodeItem> closeSet = new Dictionary<int,NodeItem>();

        public static CAPathFindGraph GetInstance()
        {
            if(g_instance == null)
            {
                g_instance = new CAPathFindGraph();
            }
            return g_instance;
        }

        /// <summary>
        /// 查找区域路径点
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public List<Vector3> FindingGraph(Vector3 s,Vector3 e)
        {
            return findingGraph(s,e);
        }

        private List<Vector3> findingGraph(Vector3 s, Vector3 e)
        {
            NodeItem startNode = CAPathGrid.GetInstance().GetItem(s);
            NodeItem endNode = CAPathGrid.GetInstance().GetItem(e);

            // Returns null when either position is off the grid, when the end cell is blocked, or
            // when both cells already share a region, because no jump between regions is needed
            // then.
            if(startNode == null || endNode == null || endNode.isWall || endNode.isWallStatic || endNode.region == startNode.region)
            {
                return null;
            }

            openSet.Clear();
            closeSet.Clear();

            openSet.Add(startNode);

            while (openSet.Count > 0)
            {
                // Only jCost is compared. It is the jump distance set by SetItemJump and is 0
                // after Reset otherwise, so a start cell that is not a jump point is picked first.
                NodeItem node = openSet[0];

                for (int i = 0, count = openSet.Count; i < count;i++ )
                {
                    if(openSet[i].jCost < node.jCost) // 优先选取花费小的
                    {
                        node = openSet[i];
                    }
                }

                openSet.Remove(node);
                // Add cannot meet a duplicate id here, because a node is only queued when it is in
                // neither set.
                closeSet.Add(node.id, node);

                // The search ends at the first expanded node in the destination region, not at the
                // end cell itself, and that node becomes the last path point.
                if(node.region == endNode.region)
                {
                    return generateGraph(startNode, node);
                }

                /*
                 * 此处计算邻域修改为,以jump点计算邻域
                 * 当当前jump点是终点做jump时,只对终点区域做跳转点检测
                 * 否则取寻找jump点所处下一个区域内符合条件的所有jump点
                 */
                List<NodeItem> neibourhood;

                if (node.isJumpPoint)
                {
                    NodeItem jtarget = CAPathGrid.GetInstance().GetItem(node.jumpTargetposX, node.jumpTargetposY);

                    // When the landing cell is already in the end region, only that cell is
                    // queued, so the next pass reaches the region check and stops.
                    if (jtarget.region == endNode.region)
                    {
                        neibourhood = new List<NodeItem>();
                        neibourhood.Add(jtarget);
                    }
                    else
                    {
                        neibourhood = jtarget.GetJumpPointOfSameRegion();
                    }
                }
                else
                {
                    // A cell that is not a jump point, normally the start, branches to every jump
                    // point registered in its own region.
                    neibourhood = node.GetJumpPointOfSameRegion();
                }

                NodeItem target;
                for (int i = 0; i < neibourhood.Count;i++ )
                {
                    target = neibourhood[i];
                    
                    if(target != null)
                    {
                        if (!closeSet.ContainsKey(target.id) && !openSet.Contains(target))
                        {
                            // The parent is set only on first discovery. There is no cost
                            // comparison, so the first node to reach a target keeps it.
                            target.parent = node;

                            // 采点,逐个添加进入openset
                            openSet.Add(target);
                        }
                    }
                }
            }

            return generateGraph(startNode, null);
        }

        /// <summary>
        /// 生成区域分割路线点
        /// </summary>
        /// <param name="startNode"></param>
        /// <param name="endNode"></param>
        /// <returns></returns>
        private List<Vector3> generateGraph(NodeItem startNode, NodeItem endNode)
        {
            List<Vector3> path = new List<Vector3>();

            if(endNode != null)
            {
                // The start's own position is left out. For example, S → jump A → landing B in the
                // end region gives B.parent = A and A.parent = S, so the list is [B, A], reversed
                // to [A, B].
                while(endNode != startNode)
                {
                    path.Add(endNode.pos);
                    endNode = endNode.parent; 
                }

                path.Reverse();
            }

            // An empty list, including the case where endNode is null, is returned as null.
            return path.Count == 0 ? null : path;
        }
    }
}
