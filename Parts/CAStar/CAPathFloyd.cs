/*
 * Shortens a cell path by dropping intermediate points wherever two points can be joined directly.
 * Floyd works from the far end: for each point i it finds the earliest point j at least two places
 * back that floydCrossAble accepts, removes everything between them in place, and carries on from
 * j. floydCrossAble rasterises the segment on the x-z plane with bresenhamNodes. It rejects the
 * segment if any sampled cell is off-grid, unwalkable or a jump point, or if that cell's height
 * differs by 1 or more from the previously sampled cell. bresenhamNodes fills one static list that
 * every call reuses.
 */
using System.Collections.Generic;
using UnityEngine;
using CAStar;

namespace CAStar {
    public class CAPathFloyd
    {
        public CAPathFloyd()
        {
        }

        public static List<Vector3> Floyd(List<Vector3> path)
        {
            if (path == null)
            {
                return null;
            }

            for (int i = path.Count - 1; i >= 0; i--)
            {
                // j stops at i - 2 so that at least one point lies between the pair.
                for (int j = 0; j <= i - 2; j++)
                {
                    // Because j counts up from 0, the first pair that passes gives the longest
                    // shortcut to i. For example, with [A,B,C,D] and i = 3, a crossable D→A
                    // removes B and C and leaves [A,D].
                    if (floydCrossAble(path[i],path[j]))
                    {
                        // Removing from the highest index down keeps the lower indices valid while
                        // deleting.
                        for (int t = i - 1; t > j; t--)
                        {
                            path.RemoveAt(t);
                        }

                        // After the loop's i-- the scan resumes at j.
                        i = j + 1;
                        break;
                    }
                }
            }

            return path;
        }

        private static bool floydCrossAble(Vector3 n1, Vector3 n2)
        {
            List<Vector2> nodes = bresenhamNodes(new Vector2(n1.x, n1.z), new Vector2(n2.x, n2.z));
            // -9999 means no height has been recorded yet. The first non-null cell takes its own
            // height, so its first slope check compares it with itself.
            float tempY = -9999;
            NodeItem temp = null;
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                // Sample coordinates are truncated to integer cell indices.
                temp = CAPathGrid.GetInstance().GetItem((int)nodes[i].x, (int)nodes[i].y);

                if (tempY == -9999 && temp != null)
                {
                    tempY = temp.pos.y;
                }

                // 因为跳点本身是一小块,但它可以向多个方向跳转,故在这一部分也要做考虑
                // 直线节点都是格子点,不存在中间点是jump点的情况,如ABCD四点直线,B,C点是jump点
                // 其中AB点直线地形是无角度差的,但BC点拥有特殊地形,但从BD来说却是还可以通过的
                // 故只能限制
                if (temp == null || !temp.isWalkable || temp.isJumpPoint ||  NodeItem.IsSlopeLimit(temp.pos.y, tempY))//地面高度相对落差限制
                {
                    return false;
                }

                tempY = temp.pos.y;
            }
            return true;
        }

        private static List<Vector2> ret = new List<Vector2>();

        private static List<Vector2> bresenhamNodes(Vector2 p1, Vector2 p2)
        {
            // For a steep line, x and y are swapped so the loop always steps one unit along the
            // longer axis.
            bool changed = Mathf.Abs(p2.y - p1.y) > Mathf.Abs(p2.x - p1.x);
            float temp;

            if (changed)
            {
                temp = p1.x;
                p1.x = p1.y;
                p1.y = temp;

                temp = p2.x;
                p2.x = p2.y;
                p2.y = temp;
            }

            int sx = p2.x > p1.x ? 1 : p2.x < p1.x ? -1 : 0;
            int sy = p2.y > p1.y ? 1 : (p2.y < p1.y ? -1 : 0);

            // k is the change along the short axis per unit step. For example, from (0,0) to
            // (4,2): sx = 1 and k = 0.5, giving y = 0.5, 1 and 1.5 at x = 1, 2 and 3.
            float k = (p2.y - p1.y) / Mathf.Abs(p2.x - p1.x);
            ret.Clear();

            if (changed)
            {
                ret.Add(new Vector2(p1.y, p1.x));
            }
            else
            {
                ret.Add(new Vector2(p1.x, p1.y));
            }

            // The end points are added outside the loop, which stops when x reaches p2.x.
            for (float x = p1.x + sx, y = p1.y + k; x != p2.x; x += sx, y += k)
            {
                int fy = (int)(Mathf.Floor(y));
                int cy = (int)(Mathf.Ceil(y));
                if (changed)
                {
                    ret.Add(new Vector2(fy, x));
                }
                else
                {
                    ret.Add(new Vector2(x, fy));
                }

                // When y falls between two cells, both the floor and the ceiling cell are added.
                // At x = 1 with y = 0.5 that means (1,0) and (1,1), so both cells the line touches
                // are checked.
                if (fy != cy)
                {
                    if (changed)
                    {
                        ret.Add(new Vector2(cy, x));
                    }
                    else
                    {
                        ret.Add(new Vector2(x, cy));
                    }
                }
            }

            if (changed)
            {
                ret.Add(new Vector2(p2.y, p2.x));
            }
            else
            {
                ret.Add(new Vector2(p2.x, p2.y));
            }

            return ret;
        }

        private static void floydVector(Vector3 target,Vector3 n1,Vector3 n2)
        {
            target.x = n1.x - n2.x;
            target.z = n1.z - n2.z;
        }
    }
}
