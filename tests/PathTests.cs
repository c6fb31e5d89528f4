/*
 * Exercises the CAStar grid and its searches on the one CAPathGrid instance, which each test
 * reloads through Load or InitGrid before searching. Cell (x, y) maps to the world point (x + 0.5,
 * height, y + 0.5), and Cells truncates x and z back to "x,y". Find gives the raw cell path
 * without Floyd smoothing. As the expected strings show, a path leaves out the start cell and ends
 * with the goal cell; for example, (5,4) to (1,3) gives "4,4 3,4 2,4 1,3".
 */
using System.Collections.Generic;
using System.Linq;
using CAStar;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PathTests
    {
        /// <summary>
        /// The grid is shared by every test. Test parallelization is turned off for the assembly,
        /// so reloads do not interleave.
        /// </summary>
        static readonly CAPathGrid grid = CAPathGrid.GetInstance();

        // A map of width by height cells, walkable, flat and of region 1, except the walls given
        // as "x,y".
        static void Load(int width, int height, params string[] walls)
        {
            var walkables = new int[width, height];
            var regions = new int[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Walls match by exact string, so "2,0" clears walkables[2,0] and every other
                    // cell stays 1.
                    walkables[x, y] = walls.Contains(x + "," + y) ? 0 : 1;
                    regions[x, y] = 1;
                }
            }
            // InitGrid returns an empty string on success and a message such as "param is null"
            // otherwise.
            Assert.Equal("", grid.InitGrid(width, height, walkables, new float[width, height], regions));
        }

        static Vector3 At(int x, int y) => new Vector3(x + 0.5f, 0f, y + 0.5f);

        static string Cells(List<Vector3> path) => path == null ? "none" : string.Join(" ", path.Select(p => (int)p.x + "," + (int)p.z));

        static List<Vector3> Find(int x1, int y1, int x2, int y2) => CAPathFindPath.GetInstance().FindingPathWithoutFloyd(At(x1, y1), At(x2, y2));

        [Fact]
        public void InitGridLoadsCellsAndHandsOldCellsBackToThePool()
        {
            var heights = new float[3, 2];
            heights[2, 1] = 4f;
            var regions = new int[3, 2];
            regions[1, 0] = 7;
            // The arrays are indexed [x, y], so { {1,1}, {0,1}, {1,1} } makes (1,0) the only wall.
            // A height of 4 at (2,1) gives the position (2.5, 4.0, 1.5).
            Assert.Equal("", grid.InitGrid(3, 2, new[,] { { 1, 1 }, { 0, 1 }, { 1, 1 } }, heights, regions));

            Assert.Equal(3, grid.GetWidth());
            Assert.Equal(2, grid.GetHeight());
            NodeItem wall = grid.GetItem(1, 0);
            Assert.False(wall.isWalkable);
            Assert.Equal(7, wall.region);
            Assert.Equal("(2.5, 4.0, 1.5)", grid.GetItem(2, 1).pos.ToString());
            // The world point (1.9, 0.2) lies inside cell (1,0) and yields the same NodeItem.
            Assert.Same(wall, grid.GetItem(new Vector3(1.9f, 0f, 0.2f)));
            // x = 3 is out of range for a width of 3.
            Assert.Null(grid.GetItem(3, 0));
            Assert.Equal("param is null", grid.InitGrid(3, 2, null, heights, regions));

            Load(4, 4);
            // The NodeItem kept from the previous grid is expected back reset, with id 0 and
            // walkable.
            Assert.Equal(0, wall.id);
            Assert.True(wall.isWalkable);
            Assert.Equal(4, grid.GetWidth());
        }

        [Fact]
        public void FindingPathGoesAroundWallsAndSlopes()
        {
            // A wall across x = 2 leaves a gap at y = 3.
            Load(5, 4, "2,0", "2,1", "2,2");
            string path = Cells(Find(0, 0, 4, 0));
            Assert.Contains("2,3", path);
            Assert.DoesNotContain("2,2", path);
            Assert.EndsWith("4,0", path);

            // Steps of a whole unit or more block as walls do.
            grid.InitGrid(5, 4, new[,] { { 1, 1, 1, 1 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 } },
                new float[,] { { 0, 0, 0, 0 }, { 0, 0, 0, 0 }, { 1, 1, 1, 0.5f }, { 0, 0, 0, 0 }, { 0, 0, 0, 0 } }, new int[5, 4]);
            // Column x = 2 has heights 1, 1, 1 and 0.5 against 0 on both sides, so only the
            // half-unit step at (2,3) can be crossed.
            Assert.Contains("2,3", Cells(Find(0, 0, 4, 0)));

            // The cheapest open cell goes first, so the path is a shortest one.
            Load(6, 6, "2,3", "1,2");
            // Walls at (2,3) and (1,2) force the way over row 4, ending with a diagonal step from
            // (2,4) to (1,3).
            Assert.Equal("4,4 3,4 2,4 1,3", Cells(Find(5, 4, 1, 3)));

            // No way through, or a wall at the end: no path.
            Load(5, 4, "2,0", "2,1", "2,2", "2,3");
            Assert.Null(Find(0, 0, 4, 0));
            // The goal (2,1) is itself a wall.
            Assert.Null(Find(0, 0, 2, 1));
        }

        [Fact]
        public void FindingPathTakesAJumpPointOverAWall()
        {
            Load(5, 4, "2,0", "2,1", "2,2", "2,3");
            // Links (1,1) to (3,1) across the full wall. The expected path lists the jump cell and
            // then (4,1), not the landing cell.
            grid.SetItemJump(1, 1, 3, 1, true);

            List<Vector3> path = Find(0, 1, 4, 1);

            Assert.Equal("1,1 4,1", Cells(path));

            // Still the jump, not the way round through a gap, after a search that passed its landing cell.
            Load(9, 4, "2,0", "2,1", "2,2");
            grid.SetItemJump(1, 1, 3, 1, true);
            // This search from (8,3) to (3,0) passes (3,1), and the next search must not be
            // affected by its leftover state.
            Find(8, 3, 3, 0);
            Assert.Equal("1,1 4,1", Cells(Find(0, 1, 4, 1)));
        }

        [Fact]
        public void FindingPathSmoothsWithFloydAndFindingPathLineIgnoresWalls()
        {
            Load(6, 6, "3,3");
            List<Vector3> raw = Find(0, 0, 5, 2);
            List<Vector3> smooth = CAPathFindPath.GetInstance().FindingPath(At(0, 0), At(5, 2));
            // Smoothing must drop points yet keep the same goal.
            Assert.True(smooth.Count < raw.Count);
            Assert.Equal(raw.Last(), smooth.Last());

            Load(5, 3, "2,0", "2,1", "2,2");
            // A straight line ignores the wall at x = 2 and still ends at the goal (4,1).
            Assert.Equal("4,1", Cells(CAPathFindPath.GetInstance().FindingPathLine(At(0, 1), At(4, 1))).Split(' ').Last());
        }

        [Fact]
        public void ChangesAtRunTimeRouteTheNextSearch()
        {
            Load(5, 4, "2,0", "2,1", "2,2");
            // Closing the only gap at (2,3) leaves no path.
            grid.ChangeItemWall(2, 3, true);
            Assert.Null(Find(0, 0, 4, 0));
            grid.ChangeItemWall(2, 3, false);
            // A wall from the map data stays whatever ChangeItemWall says.
            grid.ChangeItemWall(2, 1, false);
            Assert.Contains("2,3", Cells(Find(0, 0, 4, 0)));
            Assert.DoesNotContain("2,1", Cells(Find(0, 0, 4, 0)));

            // Raising (2,3) to a height of 3 makes it a step that blocks like a wall.
            grid.ChangeItemPos(2, 3, 2.5f, 3f, 3.5f);
            Assert.Null(Find(0, 0, 4, 0));

            grid.ChangeItemUID(1, 1, 42);
            grid.ChangeItemRegion(1, 1, 9);
            Assert.Equal(42u, grid.GetItem(1, 1).uid);
            Assert.Equal(9, grid.GetItem(1, 1).region);
        }

        [Fact]
        public void FindingGraphChainsJumpPointsAcrossRegions()
        {
            Load(9, 3);
            // Columns 0–2 stay in region 1, columns 3–5 go to region 2 and columns 6–8 to region
            // 3.
            for (int x = 3; x < 9; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    grid.ChangeItemRegion(x, y, x < 6 ? 2 : 3);
                }
            }
            grid.SetItemJump(2, 1, 3, 1, true);
            grid.SetItemJump(5, 2, 6, 2, true);
            CAPathFindGraph graph = CAPathFindGraph.GetInstance();

            // The result lists the jump cells in order. Reaching region 3 chains both jumps, while
            // reaching region 2 stops at landing cell (3,1).
            Assert.Equal("2,1 5,2 6,2", Cells(graph.FindingGraph(At(0, 0), At(8, 0))));
            Assert.Equal("2,1 3,1", Cells(graph.FindingGraph(At(0, 0), At(4, 0))));
            // The start and goal share region 1, and no jump leads from region 3 back to region 1,
            // so both calls give null.
            Assert.Null(graph.FindingGraph(At(0, 0), At(1, 2)));
            Assert.Null(graph.FindingGraph(At(6, 0), At(0, 0)));
        }

        [Fact]
        public void FloydDropsPointsThatAStraightLineSkipsAndCompareGridIgnoresHeight()
        {
            Load(4, 4);
            var corner = new List<Vector3> { At(0, 0), At(1, 0), At(2, 0), At(2, 1), At(2, 2), At(2, 3) };
            // On an open map the straight line from (0,0) to (2,3) is clear, so every middle point
            // is dropped.
            Assert.Equal("0,0 2,3", Cells(CAPathFloyd.Floyd(corner)));

            // The last point sees 2,0 past the wall, and 2,0 then sees 0,0.
            Load(5, 5, "2,2");
            corner = new List<Vector3> { At(0, 0), At(1, 0), At(2, 0), At(3, 0), At(3, 1), At(3, 2), At(3, 3) };
            Assert.Equal("0,0 2,0 3,3", Cells(CAPathFloyd.Floyd(corner)));

            // Both points fall in cell (1,3) whatever their heights. In the second pair, x
            // truncates to 1 and 2.
            Assert.True(CAPathMath.CompareGrid(new Vector3(1.2f, 5f, 3.9f), new Vector3(1.8f, 0f, 3.1f)));
            Assert.False(CAPathMath.CompareGrid(new Vector3(1.2f, 0f, 3.9f), new Vector3(2.1f, 0f, 3.9f)));
        }
    }
}
