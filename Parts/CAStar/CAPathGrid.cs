/*
 * Holds the singleton grid of NodeItem cells that the CAStar searches read, plus a list of jump
 * points for each region. InitGrid must run first: it returns the previous nodes to NodePool,
 * fills a new mapWidth by mapHeight array with pooled nodes, and places each cell centre at (x +
 * 0.5, height, y + 0.5). SetItemJump then registers jump points, and the Change methods edit
 * single cells in place. Lookups take cell indices, or a world position whose x and z are
 * truncated to indices. Indices out of range give null or are ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CAStar {
    public class CAPathGrid
    {
        private static CAPathGrid g_Instance;
        private int mapWidth;   // 地图宽度
        private int mapHeight;	// 地图高度

        /// <summary>
        /// Indexed [x, y], where y follows the world z axis.
        /// </summary>
        private NodeItem[,] grid;

        // 保存大区域中包含的所有jump点
        private Dictionary<int, List<NodeItem>> regionJumpPointDic; 

        /// <summary>
        /// 获取网格数据单例
        /// </summary>
        /// <returns></returns>
        public static CAPathGrid GetInstance()
        {
            if (g_Instance == null)
            {
                g_Instance = new CAPathGrid();
            }

            return g_Instance;
        }

        /// <summary>
        /// 初始化网格
        /// </summary>
        /// <param name="mapWidth"></param>
        /// <param name="mapHeight"></param>
        /// <param name="walkables"></param>
        /// <param name="heights"></param>
        /// <param name="regions"></param>
        public string InitGrid(int mapWidth, int mapHeight, int[,] walkables, float[,] heights, int[,] regions)
        {
            // On bad arguments the current grid is left as it is and an error string is returned.
            // Success returns an empty string.
            if (mapWidth == 0 || mapHeight == 0 || walkables == null || heights == null || regions == null)
            {
                return "param is null";
            }

            this.mapWidth = mapWidth;
            this.mapHeight = mapHeight;

            // Nodes of the previous grid are reset and returned to the pool before new ones are
            // taken.
            if (grid != null)
            {
                for (int i = 0; i < grid.GetLength(0); i++)
                {
                    for (int j = 0; j < grid.GetLength(1); j++)
                    {
                        NodePool.GetInstance().Push(grid[i, j]);
                    }
                }
            }
            grid = new NodeItem[mapWidth, mapHeight];
            // A fresh dictionary drops every jump point registered earlier, so SetItemJump must
            // run again after each InitGrid.
            regionJumpPointDic = new Dictionary<int, List<NodeItem>>();

            NodeItem item = null;
            for (int i = 0; i < mapWidth; i++)
            {
                for (int j = 0; j < mapHeight; j++)
                {
                    item = NodePool.GetInstance().Pop();
                    // A walkables value of 0 means walkable, and any other value makes a wall. The
                    // same flag also becomes isWallStatic.
                    item.Init(
                        walkables[i, j] == 0 ? true : false,
                        new Vector3(i + 0.5f, heights[i, j], j + 0.5f),
                        i,
                        j,
                        regions[i, j]
                        );

                    grid[i, j] = item;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// 设置某个节点是jump点
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="isEnabled"></param>
        public void SetItemJump(int x,int y,int targetX,int targetY,bool isEnabled)
        {
            NodeItem item = GetItem(x, y);
            if (item != null)
            {
                item.isJumpPoint = isEnabled;
                item.jumpTargetposX = targetX;
                item.jumpTargetposY = targetY;
                // For example, (3,4) jumping to (8,6): dx 5, dy 2, so jCost = 14*2 + 10*3 = 58.
                item.jCost = NodeItem.GetDistanceNodes(item.x, item.y, item.jumpTargetposX, item.jumpTargetposY);

                // The cell is appended to its region's list on every call, whatever the value of
                // isEnabled.
                if (!regionJumpPointDic.ContainsKey(item.region))
                {
                    regionJumpPointDic.Add(item.region, new List<NodeItem>());
                }
                regionJumpPointDic[item.region].Add(item);
            }
        }
        
        /// <summary>
        /// 获取区域内的jump点
        /// 找不到返回空
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public List<NodeItem> GetJumpPointByRegion(int region)
        {
            // The stored list itself is returned, so callers share it. An unknown region gets a
            // new empty list.
            if (regionJumpPointDic.ContainsKey(region))
            {
                return regionJumpPointDic[region];
            }

            return new List<NodeItem>();
        }

        /// <summary>
        /// 根据坐标取节点数据
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public NodeItem GetItem(Vector3 position)
        {
            // The cast truncates toward zero, so x = -0.5 becomes 0 and maps to cell 0 rather than
            // being off-grid.
            int x = (int)position.x;
            int y = (int)position.z;

            return GetItem(x,y);
        }

        public NodeItem GetItem(int x,int y)
        {
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                return grid[x, y];
            }
            return null;
        }

        /// <summary>
        /// 获取邻域内所有不是障碍的节点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public List<NodeItem> GetNeibourhood(NodeItem node,bool ignoreWall=false)
        {
            int checkX = 0;
            int checkY = 0;

            NodeItem item = null;

            List<NodeItem> ret = new List<NodeItem>();
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    if (x == 0 && y == 0)
                        continue;

                    checkX = node.x + x;
                    checkY = node.y + y;
                    // The bounds use the mapWidth and mapHeight stored by InitGrid.
                    if (checkX < mapWidth && checkX >= 0 && checkY < mapHeight && checkY >= 0)
                    {
                        item = grid[checkX, checkY];

                        if (ignoreWall)
                        {
                            if (!item.isWall && !item.isWallStatic)
                            {
                                ret.Add(item);

                            }
                        }
                        else
                        {
                            ret.Add(item);

                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 移除一个格子的障碍
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void ChangeItemWall(int x, int y, bool isWall)
        {
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                // Only isWall changes. isWalkable also needs isWallStatic to be false, so a cell
                // that was blocked at InitGrid stays unwalkable after isWall is cleared.
                grid[x, y].isWall = isWall;
            }
        }

        /// <summary>
        /// 改变格子的uid
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="uid"></param>
        public void ChangeItemUID(int x, int y, uint uid)
        {
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                grid[x, y].uid = uid;
            }
        }

        public void ChangeItemPos(int x, int y, float posX, float posY, float posZ)
        {
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                // Only pos changes, while x, y and id stay the same. Index lookups are unaffected,
                // but returned paths carry the new position.
                grid[x, y].pos.x = posX;
                grid[x, y].pos.y = posY;
                grid[x, y].pos.z = posZ;
            }
        }

        public void ChangeItemRegion(int x, int y, int region)
        {
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                // The cell is not moved between the regionJumpPointDic lists, so a jump point
                // stays listed under the region it had when registered.
                grid[x, y].region = region;
            }
        }

        /// <summary>
        /// 获取地图实际宽度
        /// </summary>
        /// <returns></returns>
        public int GetWidth()
        {
            // Gives 0 before InitGrid has built the grid.
            return grid == null ? 0 : grid.GetLength(0);
        }

        /// <summary>
        /// 获取地图实际长度
        /// </summary>
        /// <returns></returns>
        public int GetHeight()
        {
            return grid == null ? 0 : grid.GetLength(1);
        }
    }
}
