/*
 * Represents one grid cell: its indices, world position, region, wall flags and optional jump
 * target, plus the A* bookkeeping (gCost, hCost, parent) that searches write directly onto it.
 * Instances come from NodePool, are filled by Init and cleared by Reset before reuse. The
 * neighbour list and its step costs are built lazily on the first GetNeibourhood call and cached
 * until Reset. GetDistanceNodes is the octile distance used for both step costs and heuristics.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CAStar
{
    // 格子类
    public class NodeItem
    {
        public int id;  // x *10000 + y,用于hashmap

        public bool isWall; // 格子是否是障碍
        public bool isWallStatic;   // 用于恢复初始值
        public bool isRun;

        public Vector3 pos;     // 格子位置
        public int x;// 格子坐标x
        public int y;// 格子坐标y
        public int region; // 格子属于哪个区域,不同大区域无法联通

        public int gCost;	// 起点到当前点的花费		
        public int hCost;	// 当前点到终点的估计花费	
        public uint uid;    // 如已被建筑占住,则为所占住的建筑uid,否则为0(该值没有通过path的regionData读入,需要单独设置,服务器用到该值,客户端没用到)

        public bool isJumpPoint;	// 当前点是（被设置，id != 0）否是跳跃点	
        public int jumpTargetposX;   // 当前点是跳跃点时跳转的目标点
        public int jumpTargetposY;
        public int jCost;

        public NodeItem parent;		// 当前点的父节点，	
        
        public bool isWalkable
        {
            get
            {
                return !isWall && !isWallStatic;
            }
        }

        // 当前点的总花费，为G + H
        public int fCost
        {
            get
            {
                return gCost + hCost;
            }
        }

        private List<NodeItem> neibourhood;   // 记录邻域
        // 事实上不同直角方向移动花费不同,而且相同的y高度移动花费也不同
        private Dictionary<int, int> neibourhoodCost;

        public void Init(bool isWall,Vector3 pos,int x,int y,int region)  // 转移初始化到init方法
        {
            // For example, (12, 34) gives 120034. Ids stay distinct only while y is below 10000.
            this.id = x * 10000 + y;
            this.isWall = isWall;
            // Keeps the wall state from InitGrid. ChangeItemWall later edits only isWall.
            this.isWallStatic = isWall;
            this.pos = pos;
            this.x = x;
            this.y = y;
            this.region = region;
        }
        
        public void Reset()
        {
            id = 0;
            isWall = false;
            isWallStatic = false;
            isRun = false;
            pos = Vector3.zero;
            x = 0;
            y = 0;
            region = 0;
            gCost = 0;
            hCost = 0;
            uid = 0;
            isJumpPoint = false;
            parent = null;
            jumpTargetposX = 0;
            jumpTargetposY = 0;
            jCost = 0;

            // Clearing the cache makes a reused node rebuild its neighbours for its new cell.
            neibourhood = null;
            neibourhoodCost = null;
        }

        public int GetNeibourhoodCost(NodeItem nodeItem)
        {
            // Relies on the dictionary that GetNeibourhood creates. In CAPathFindPath that call is
            // always made on the same node first. Cells missing from the cache are measured and
            // stored.
            if (neibourhoodCost.ContainsKey(nodeItem.id))
            {
                return neibourhoodCost[nodeItem.id];
            }

            int result = GetDistanceNodes(this, nodeItem);
            neibourhoodCost.Add(nodeItem.id, result);

            return result;
        }

        public List<NodeItem> GetNeibourhood()
        {
            if(neibourhood == null)
            {
                // The list includes wall cells, because the grid is asked without ignoreWall.
                neibourhood = CAPathGrid.GetInstance().GetNeibourhood(this);
                neibourhoodCost = new Dictionary<int, int>();

                // 计算邻域距离比较多,但游戏运行中不会出现大朵朵的障碍忽然出现,故移动时需要重置
                foreach(NodeItem node in neibourhood)
                {
                    neibourhoodCost.Add(node.id, GetDistanceNodes(this, node));
                }
            }
            return neibourhood;
        }

        public bool IsNeibourhood(NodeItem node)
        {
            return GetNeibourhood().Contains(node);
        }

        /// <summary>
        /// 获取同大区域的所有jump点
        /// </summary>
        /// <returns></returns>
        public List<NodeItem> GetJumpPointOfSameRegion()
        {
            return CAPathGrid.GetInstance().GetJumpPointByRegion(this.region);
        }

        /// <summary>
        /// 获取目标区域ID
        /// </summary>
        /// <returns></returns>
        public int GetJumpTargetRegion()
        {
            NodeItem target = CAPathGrid.GetInstance().GetItem(jumpTargetposX, jumpTargetposY);
            // Gives 0 when the target cell is off the grid.
            return target != null ? target.region : 0;
        }

        public static int GetDistanceNodes(NodeItem a,NodeItem b)
        {
            return GetDistanceNodes(a.x,a.y,b.x,b.y);
        }

        public static int GetDistanceNodes(int x1, int y1, int x2, int y2)
        {
            int cntX = Mathf.Abs(x1 - x2);
            int cntY = Mathf.Abs(y1 - y2);

            // Diagonal steps cover the shorter axis and straight steps cover the rest. For
            // example, (0,0) to (3,1) gives 14*1 + 10*2 = 34.
            if (cntX > cntY)
            {
                return 14 * cntY + 10 * (cntX - cntY);
            }
            return 14 * cntX + 10 * (cntY - cntX);
        }

        /// <summary>
        /// 判断2点高度是否有限制
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsSlopeLimit(NodeItem a, NodeItem b)
        {
            // A height difference of 1.0 or more counts as too steep, while 0.99 passes.
            if(Mathf.Abs(a.pos.y - b.pos.y) >= 1.0f)
            {
                return true;
            }
            return false;
        }

        public static bool IsSlopeLimit(float a,float b)
        {
            return Mathf.Abs(a - b) >= 1.0f;
        }

        public override string ToString()
        {
            return string.Format("isWall={0}, isWallStatic={1}, isRun={2}, pos={3}, uid={4}", isWall, isWallStatic, isRun, pos,uid);
        }
    }
}
