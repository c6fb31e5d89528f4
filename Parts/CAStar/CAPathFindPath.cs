/*
 * Runs A* over the cells of the shared CAPathGrid and returns cell positions from start to end,
 * shortened by CAPathFloyd when requested. The public entry points differ only in the useFloyd
 * flag they set and in whether walls and slope limits are honoured. The flag is read later in
 * generatePath, so it must be set before findingPath runs. Step and heuristic costs come from
 * NodeItem.GetDistanceNodes (10 per straight step, 14 per diagonal), and gCost, hCost and parent
 * are written straight onto the shared grid nodes. A jump point is expanded as if it stood on its
 * landing cell, so a route can leap to a distant cell.
 */
using System.Collections.Generic;
using UnityEngine;
using CAStar;

namespace CAStar {
    // 寻路,如需改写则继承这个类
    public class CAPathFindPath
    {
        private static CAPathFindPath g_instance;

        private List<NodeItem> openSet = new List<NodeItem>();
        private Dictionary<int,NodeItem> closeSet = new Dictionary<int,NodeItem>();

        /// <summary>
        /// Written by each public entry point and read by generatePath at the end of the same call.
        /// </summary>
        private bool useFloyd = true;

        public static CAPathFindPath GetInstance()
        {
            if(g_instance == null)
            {
                g_instance = new CAPathFindPath();
            }
            return g_instance;
        }

        public List<Vector3> FindingPathWithoutFloyd(Vector3 s,Vector3 e)
        {
            useFloyd = false;

            NodeItem startNode = CAPathGrid.GetInstance().GetItem(s);
            NodeItem endNode = CAPathGrid.GetInstance().GetItem(e);

            return findingPath(startNode,endNode,true,true);
        }

        public List<Vector3> FindingPath(Vector3 s,Vector3 e)
        {
            useFloyd = true;

            NodeItem startNode = CAPathGrid.GetInstance().GetItem(s);
            NodeItem endNode = CAPathGrid.GetInstance().GetItem(e);

            return findingPath(startNode,endNode,true,true);
        }

        /// <summary>
        /// 查找直线路径
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public List<Vector3> FindingPathLine(Vector3 s, Vector3 e)
        {
            useFloyd = true;

            NodeItem startNode = CAPathGrid.GetInstance().GetItem(s);
            NodeItem endNode = CAPathGrid.GetInstance().GetItem(e);

            // With careWall and careSlope both false, blocked cells and height steps are ignored
            // along the way. A wall as the end cell still gives null.
            return findingPath(startNode, endNode,false,false);
        }

        private List<Vector3> findingPath(NodeItem startNode, NodeItem endNode, bool careWall, bool careSlope)
        {
            // Only the end cell is tested for walls, so a search can still start from a blocked
            // cell.
            if(startNode == null || endNode == null || endNode.isWall || endNode.isWallStatic)
            {
                return null;
            }

            // The sets belong to the singleton, so each search starts by emptying what the
            // previous one left.
            openSet.Clear();
            closeSet.Clear();

            openSet.Add(startNode);

            while (openSet.Count > 0)
            {
                NodeItem node = openSet[0];

                // Picks the lowest fCost; among equal fCost, the lowest hCost.
                for (int i = 0, count = openSet.Count; i < count;i++ )
                {
                    if(openSet[i].fCost <= node.fCost)
                    {
                        // Ties in fCost go to the lower hCost. A later node with equal fCost and
                        // equal hCost does not replace the current pick.
                        if(openSet[i].fCost < node.fCost || openSet[i].hCost < node.hCost)
                        {
                            node = openSet[i];
                        }
                    }
                }

                openSet.Remove(node);
                closeSet.Add(node.id,node);

                // Unlike the region search, this one stops only on the exact end cell.
                if (node == endNode)
                {
                    return generatePath(startNode, endNode);
                }

                List<NodeItem> neibourhood;
                if(node.isJumpPoint)  // 此处修改的是:如果当前格子是jump点,则用其作为跳转点继续计算邻域,使路径终止在jump点
                {
                    NodeItem jumpTargetItem = CAPathGrid.GetInstance().GetItem(node.jumpTargetposX,node.jumpTargetposY);
                    // The landing cell builds and caches its eight surrounding cells and their
                    // step costs on first use, while the jump cell stays the parent.
                    neibourhood = jumpTargetItem.GetNeibourhood();
                }
                else
                {
                    neibourhood = node.GetNeibourhood();
                }

                NodeItem neibour;
                for (int i = 0, neibourhoodCount = neibourhood.Count; i < neibourhoodCount;i++)
                {
                    neibour = neibourhood[i];

                    if (neibour != null)
                    {
                        // Blocked neighbours are skipped only when walls matter, which is not the
                        // case for FindingPathLine.
                        if (careWall && (neibour.isWall || neibour.isWallStatic))
                        {
                            continue;
                        }

                        if(closeSet.ContainsKey(neibour.id))
                        {
                            continue;
                        }

                        if(careSlope)
                        {
                            // For a jump point the height check is made from the landing cell,
                            // which is where the neighbours actually are.
                            if (node.isJumpPoint)
                            {
                                NodeItem jnode = CAPathGrid.GetInstance().GetItem(node.jumpTargetposX, node.jumpTargetposY);
                                if (NodeItem.IsSlopeLimit(jnode, neibour))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (NodeItem.IsSlopeLimit(node, neibour))
                                {
                                    continue;
                                }
                            }
                        }

                        int newMovementCost = 0;
                        if (node.isJumpPoint)
                        {
                            NodeItem jtargetItem = CAPathGrid.GetInstance().GetItem(node.jumpTargetposX, node.jumpTargetposY);
                            // The jump cell's gCost, with the step measured from the landing cell.
                            newMovementCost = node.gCost + jtargetItem.GetNeibourhoodCost(neibour);
                        }
                        else
                        {
                            // For example, a node with gCost 20 stepping diagonally gives 20 + 14
                            // = 34.
                            newMovementCost = node.gCost + node.GetNeibourhoodCost(neibour);
                        }


                        // A node left over from an earlier search keeps its old gCost, so the
                        // openSet test makes sure the first discovery in this search always
                        // overwrites it.
                        if (newMovementCost < neibour.gCost || !openSet.Contains(neibour))
                        {
                            neibour.gCost = newMovementCost;
                            if(neibour.isJumpPoint) // 遇到jump点,修改目标跳转点的代价估计
                            {
                                NodeItem targetItem = CAPathGrid.GetInstance().GetItem(neibour.jumpTargetposX,neibour.jumpTargetposY);
                                // For example, a jump point landing at (10,2) with the end at
                                // (12,5): dx 2, dy 3, so hCost = 14*2 + 10*1 = 38.
                                neibour.hCost = NodeItem.GetDistanceNodes(targetItem, endNode);
                            }
                            else
                            {
                                neibour.hCost = NodeItem.GetDistanceNodes(neibour, endNode);                          
                            }

                            neibour.parent = node;

                            if (!openSet.Contains(neibour))
                            {
                                openSet.Add(neibour);
                            }
                        }
                    }

                }
            }

            return generatePath(startNode, null);
        }

        private List<Vector3> generatePath(NodeItem startNode, NodeItem endNode)
        {
            List<Vector3> path = new List<Vector3>();

            // Walks the parent links back to the start, which is excluded, then reverses them into
            // travel order.
            if (endNode != null)
            {
                while (endNode != startNode)
                {
                    path.Add(endNode.pos);
                    endNode = endNode.parent;
                }

                path.Reverse();
            }


            if(path.Count == 0)
                return null;

            if (useFloyd)
            {
                // Floyd edits this same list in place and returns it.
                return CAPathFloyd.Floyd(path);
            }

            return path;
        }
    }
}
