/*
 * Builds a 20 by 20 map recording which grid cells are occupied, powered, near an unpowered module
 * or beside an asteroid, then picks cells from it for placing a module. The constructor stores the
 * module and bonus node lists and notes whether the module being placed is of kind Production.
 * Init must run next: it fills the map in a fixed order and sorts empty powered cells into four
 * lists. RandomallyDetermineCell and the tutorial selectors read those lists, while
 * TryFindPositionNear reads only the occupancy flags.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Params;

using Game.Entity;
using Game.Controllers.Base;

namespace Game
{
    public class GridPlacementManager : Disposable
    {
        private static Logger log = Log.GetLoggerForClass(typeof(GridPlacementManager));

        /// <summary>
        /// Side length of the square map; every bounds check uses it, so valid coordinates run from
        /// 0 to 19 on both axes.
        /// </summary>
        const int GRID_SIZE = 20;

        /// <summary>
        /// Indexed [x, y]; each cell's pos holds its own index pair.
        /// </summary>
        private GridCell[,] mPowerMap = new GridCell[GRID_SIZE, GRID_SIZE];

        /// <summary>
        /// Held by reference; the map reflects their contents only as they were when Init ran.
        /// </summary>
        List<ModuleController> mModuleList;
        List<BonusNodeController> mAsteroidList;
        /// <summary>
        /// True only when the module's Kind is exactly "Production"; it lets
        /// RandomallyDetermineCell prefer cells next to asteroids.
        /// </summary>
        bool mIsResourceMod;

        /// <summary>
        /// Every empty powered cell; the other three lists are subsets of it, each filled by
        /// PopulateCellLists in x-then-y order.
        /// </summary>
        List<Vec2> mPoweredCells;
        List<Vec2> mPoweredMiningCells;
        List<Vec2> mPoweredLinkingCells;
        List<Vec2> mPoweredLinkingMiningCells;

        public GridPlacementManager(List<ModuleController> modList, List<BonusNodeController> asteroidList, ModuleController module)
        {
            mModuleList = modList;
            mAsteroidList = asteroidList;
            mPoweredCells = new List<Vec2>();
            mPoweredMiningCells = new List<Vec2>();
            mPoweredLinkingCells = new List<Vec2>();
            mPoweredLinkingMiningCells = new List<Vec2>();

            string modKind =  module.Kind;
            // The module parameter is used only for this check and is not stored.
            mIsResourceMod = (modKind == "Production") ? true : false;
        }

        /// <summary>
        /// Order matters: cells must exist before modules and asteroids set flags on them, and the
        /// lists can only be built once every flag is set. The lists are not cleared first, so a
        /// second call adds each cell again.
        /// </summary>
        public void Init()
        {
            InitGridCells();
            PopulateGridWithCurrentModules();
            AddAsteroidsToGrid();
            PopulateCellLists();
        }

        /// <summary>
        /// After this the map and lists are null, so any later call that reads them throws
        /// NullReferenceException.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mPoweredLinkingMiningCells.Clear();
            mPoweredCells.Clear();
            mPoweredLinkingCells.Clear();
            mPoweredMiningCells.Clear();
            mPoweredCells = null;
            mPoweredLinkingCells = null;
            mPoweredLinkingMiningCells = null;
            mPoweredMiningCells = null;
            mPowerMap = null;
        }

        /// <summary>
        /// Replaces every cell with a fresh one that is empty and has no flags, storing (first
        /// index, second index) as pos.
        /// </summary>
        public void InitGridCells()
        {
            for (int ht = 0; ht < GRID_SIZE; ht++)
            {
                for (int wd = 0; wd < GRID_SIZE; wd++)
                {
                    mPowerMap[ht,wd] = new GridCell {
                        empty = true,
                        powered = false,
                        unpoweredModuleNeighbour = false,
                        asteroid = false,
                        asteroidNeighbour = false,
                        pos = new Vec2(ht, wd)
                    };
                }
            }
        }

        /// <summary>
        /// Each module covers GridSize cells starting at GridPos. Nothing here checks bounds, so a
        /// footprint outside 0 to 19 throws IndexOutOfRangeException.
        /// </summary>
        void PopulateGridWithCurrentModules()
        {
            Vec2 size = new Vec2();
            Vec2 pos = new Vec2();

            for (int i = 0; i < mModuleList.Count; ++i)
            {
                ModuleController module = mModuleList[i];
                size = new Vec2(module.GridSize);
                pos = new Vec2(module.GridPos);

                for (int ht = pos.Y; ht < pos.Y + size.Y; ht++)
                {
                    for (int wd = pos.X; wd < pos.X + size.X; wd++)
                    {
                        mPowerMap[wd,ht].empty = false;

                        string modKind = module.Kind;
                        // A powered module spreads power from each of its cells unless its kind is
                        // Minefield. A powered minefield only occupies cells, and an unpowered
                        // module of any kind marks the cells around it.
                        if (module.IsPowered && modKind != "Minefield")
                        {
                            AddAffectedCellsToPowerGrid(wd, ht);
                        }
                        else if (!module.IsPowered)
                        {
                            MarkPowerRequiredCells(wd, ht);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Powers a cross reaching two cells each way, plus the four diagonal neighbours. For a
        /// cell at (5,5) that is (3..7,5), (5,3..7), (4,4), (4,6), (6,4) and (6,6), 13 cells in
        /// all. Out-of-range cells are skipped, so (0,0) powers only (0..2,0), (0,0..2) and (1,1).
        /// </summary>
        void AddAffectedCellsToPowerGrid(int wd, int ht)
        {
            //Row checks
            for (int wdCheck = wd - 2; wdCheck < wd + 3; wdCheck++)
            {
                if (wdCheck < GRID_SIZE && wdCheck >= 0)
                {
                    mPowerMap[wdCheck, ht].powered = true;
                }
            }

            //Column checks
            for (int htCheck = ht - 2; htCheck < ht + 3; htCheck++)
            {
                if (htCheck < GRID_SIZE && htCheck >= 0)
                {
                    mPowerMap[wd, htCheck].powered = true;
                }
            }

            //Diagonal checks
            if (wd >= 1)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd - 1, ht - 1].powered = true;
                }
                if (ht < GRID_SIZE - 2)
                {
                    mPowerMap[wd - 1, ht + 1].powered = true;
                }
            }

            if (wd < GRID_SIZE - 2)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd + 1, ht - 1].powered = true;
                }
                if (ht < GRID_SIZE - 2)
                {
                    mPowerMap[wd + 1, ht + 1].powered = true;
                }
            }
        }

        /// <summary>
        /// Same shape and bounds handling as AddAffectedCellsToPowerGrid, but it sets
        /// unpoweredModuleNeighbour on the cells within that reach of an unpowered module cell.
        /// </summary>
        void MarkPowerRequiredCells(int wd, int ht)
        {
            //Row checks
            for (int wdCheck = wd - 2; wdCheck < wd + 3; wdCheck++)
            {
                if (wdCheck < GRID_SIZE && wdCheck >= 0)
                {
                    mPowerMap[wdCheck, ht].unpoweredModuleNeighbour = true;
                }
            }

            //Column checks
            for (int htCheck = ht - 2; htCheck < ht + 3; htCheck++)
            {
                if (htCheck < GRID_SIZE && htCheck >= 0)
                {
                    mPowerMap[wd, htCheck].unpoweredModuleNeighbour = true;
                }
            }

            //Diagonal checks
            if (wd >= 1)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd - 1, ht - 1].unpoweredModuleNeighbour = true;
                }
                if (ht < GRID_SIZE - 2)
                {
                    mPowerMap[wd - 1, ht + 1].unpoweredModuleNeighbour = true;
                }
            }

            if (wd < GRID_SIZE - 2)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd + 1, ht - 1].unpoweredModuleNeighbour =true;
                }
                if (ht < GRID_SIZE - 2)
                {
                    mPowerMap[wd + 1, ht + 1].unpoweredModuleNeighbour = true;
                }
            }
        }

        /// <summary>
        /// Marks each bonus node's cell as occupied and as an asteroid, and flags its side
        /// neighbours that lie inside the grid; diagonal cells are not flagged. The float
        /// coordinates are cast to int, which truncates toward zero, so 3.7 becomes 3, and the
        /// node's own cell is not bounds-checked.
        /// </summary>
        void AddAsteroidsToGrid()
        {
            int wd;
            int ht;
            for (int i = 0; i < mAsteroidList.Count; ++i)
            {
                BonusNodeController asteroid = mAsteroidList[i];
                wd = (int)asteroid.GridPos.x;
                ht = (int)asteroid.GridPos.y;

                mPowerMap[wd, ht].empty = false;
                mPowerMap[wd, ht].asteroid = true;

                if(wd > 0)
                {
                    mPowerMap[wd - 1, ht].asteroidNeighbour = true;
                }

                if (wd < (GRID_SIZE - 1))
                {
                    mPowerMap[wd + 1, ht].asteroidNeighbour = true;
                }

                if (ht > 0)
                {
                    mPowerMap[wd, ht - 1].asteroidNeighbour = true;
                }

                if (ht < (GRID_SIZE - 1))
                {
                    mPowerMap[wd, ht + 1].asteroidNeighbour = true;
                }
            }
        }

        /// <summary>
        /// Only empty powered cells are listed. A cell beside an asteroid also goes in the mining
        /// list, and one near an unpowered module also goes in the linking list. A cell with both
        /// flags also goes in the linking-mining list, so one cell can appear in up to four lists.
        /// </summary>
        void PopulateCellLists()
        {
            for (int wd = 0; wd < GRID_SIZE; wd++)
            {
                for(int ht =0; ht < GRID_SIZE; ht++)
                {
                    GridCell cell = mPowerMap[wd, ht];
                    if (cell.empty && cell.powered)
                    {
                        Vec2 v = new Vec2(wd, ht);
                        mPoweredCells.Add(v);

                        if (cell.asteroidNeighbour)
                        {
                            mPoweredMiningCells.Add(v);

                            if (cell.unpoweredModuleNeighbour)
                            {
                                mPoweredLinkingMiningCells.Add(v);
                            }
                        }

                        if (cell.unpoweredModuleNeighbour)
                        {
                            mPoweredLinkingCells.Add(v);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first empty, unpowered, non-asteroid cell found beside a powered cell,
        /// paired with that powered cell. Powered cells are visited in list order. Each one checks
        /// left (x-1,y), then (x-1,y-1) only when left exists but fails, then (x,y-1) and (x,y+1),
        /// then (x+1,y+1) only when (x,y+1) exists but fails, then (x+1,y); the other two diagonals
        /// are never checked.
        /// </summary>
        public void SelectTutorialUnpoweredLocation(out Vec2 unpoweredLocation, out Vec2 poweredLocation)
        {
            Func<GridCell, bool> cellIsValid = (unpowered) => !unpowered.powered && unpowered.empty && !unpowered.asteroid;

            foreach (Vec2 pos in mPoweredCells)
            {
                GridCell powered = mPowerMap[pos.X, pos.Y];
                if (!powered.asteroid)
                {
                    GridCell unpowered;
                    if (pos.X > 0)
                    {
                        unpowered = mPowerMap[pos.X - 1, pos.Y];
                        if (cellIsValid(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                        else if (pos.Y > 0)
                        {
                            unpowered = mPowerMap[pos.X - 1, pos.Y - 1];
                            if (cellIsValid(unpowered))
                            {
                                unpoweredLocation = unpowered.pos;
                                poweredLocation = powered.pos;
                                return;
                            }
                        }
                    }
                    if (pos.Y > 0)
                    {
                        unpowered = mPowerMap[pos.X, pos.Y - 1];
                        if (cellIsValid(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                    }
                    if (pos.Y + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[pos.X, pos.Y + 1];
                        if (cellIsValid(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                        else if (pos.X + 1 < GRID_SIZE)
                        {
                            unpowered = mPowerMap[pos.X + 1, pos.Y + 1];
                            if (cellIsValid(unpowered))
                            {
                                unpoweredLocation = unpowered.pos;
                                poweredLocation = powered.pos;
                                return;
                            }                               
                        }
                    }
                    if (pos.X + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[pos.X + 1, pos.Y];
                        if (cellIsValid(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                    }
                }
            }
            // When no pair is found, an error is logged and Vec2.zero and Vec2.one are returned
            // without consulting the map.
            log.Error("Unable to find unpowered cell with powered cell adjacent");
            unpoweredLocation = Vec2.zero;
            poweredLocation = Vec2.one;
        }

        /// <summary>
        /// Checks the same neighbours as the first overload, except that both diagonals are always
        /// tried, and keeps the valid cell nearest targetLocation by squared distance. The
        /// comparison is strict, so on a tie the earlier find stays: with target (10,10), if (9,10)
        /// is found before (11,10), (9,10) is kept, since both are at squared distance 1.
        /// </summary>
        public void SelectTutorialUnpoweredLocation(out Vec2 unpoweredLocation, out Vec2 poweredLocation, Vec2 targetLocation)
        {
            bool foundLocation = false;
            Vec2 closestUnpoweredPosition = Vec2.zero;
            Vec2 closestPoweredPosition = Vec2.zero;

            // Reads foundLocation and closestUnpoweredPosition through the closure, so each call
            // compares against the best pair recorded so far; the first valid cell is accepted
            // without comparison.
            Func<GridCell, bool> cellIsCloserToTargetAndValid = (unpowered) => {
                if (!unpowered.powered && unpowered.empty && !unpowered.asteroid)
                {
                    if (foundLocation)
                    {
                        return ( (unpowered.pos - targetLocation).sqrMagnitude < (closestUnpoweredPosition - targetLocation).sqrMagnitude );
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            };

            foreach (Vec2 pos in mPoweredCells)
            {
                GridCell powered = mPowerMap[pos.X, pos.Y];
                if (!powered.asteroid)
                {
                    GridCell unpowered;
                    if (pos.X > 0)
                    {
                        unpowered = mPowerMap[pos.X - 1, pos.Y];
                        if (cellIsCloserToTargetAndValid(unpowered))
                        {
                            foundLocation = true;
                            closestUnpoweredPosition = unpowered.pos;
                            closestPoweredPosition = powered.pos;
                        }
                        if (pos.Y > 0)
                        {
                            unpowered = mPowerMap[pos.X - 1, pos.Y - 1];
                            if (cellIsCloserToTargetAndValid(unpowered))
                            {
                                foundLocation = true;
                                closestUnpoweredPosition = unpowered.pos;
                                closestPoweredPosition = powered.pos;
                            }
                        }
                    }
                    if (pos.Y > 0)
                    {
                        unpowered = mPowerMap[pos.X, pos.Y - 1];
                        if (cellIsCloserToTargetAndValid(unpowered))
                        {
                            foundLocation = true;
                            closestUnpoweredPosition = unpowered.pos;
                            closestPoweredPosition = powered.pos;
                        }
                    }
                    if (pos.Y + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[pos.X, pos.Y + 1];
                        if (cellIsCloserToTargetAndValid(unpowered))
                        {
                            foundLocation = true;
                            closestUnpoweredPosition = unpowered.pos;
                            closestPoweredPosition = powered.pos;
                        }
                        if (pos.X + 1 < GRID_SIZE)
                        {
                            unpowered = mPowerMap[pos.X + 1, pos.Y + 1];
                            if (cellIsCloserToTargetAndValid(unpowered))
                            {
                                foundLocation = true;
                                closestUnpoweredPosition = unpowered.pos;
                                closestPoweredPosition = powered.pos;
                            }
                        }
                    }
                    if (pos.X + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[pos.X + 1, pos.Y];
                        if (cellIsCloserToTargetAndValid(unpowered))
                        {
                            foundLocation = true;
                            closestUnpoweredPosition = unpowered.pos;
                            closestPoweredPosition = powered.pos;
                        }
                    }
                }
            }
            if (foundLocation)
            {
                unpoweredLocation = closestUnpoweredPosition;
                poweredLocation = closestPoweredPosition;
            }
            else
            {
                log.Error("Unable to find unpowered cell with powered cell adjacent");
                unpoweredLocation = Vec2.zero;
                poweredLocation = Vec2.one;
            }
        }

        /// <summary>
        /// Returns the first empty in-bounds cell touching a side of any controller, in enumeration
        /// order, and checks every controller before falling back to a corner. Only the corner cell
        /// from the first controller that has one is remembered, and it is returned only when no
        /// controller has a free side cell. Null or empty input gives false and Vec2.zero. Only
        /// occupancy is tested, not power.
        /// </summary>
        public bool TryFindPositionNear(IEnumerable<BaseGridPositionableController> near, out Vec2 result)
        {
            if(near == null)
            {
                result = Vec2.zero;
                return false;
            }

            bool secondSearch = false;
            Vec2 secondSearchResult = Vec2.zero;

            foreach(BaseGridPositionableController controller in near)
            {
                /*Only cares about spaces adjacent sides for normal placement*/ 
                foreach(Vec2 pos in GetPositionsAround(controller))
                {
                    if(IsValidEmptyPosition(pos))
                    {
                        result = pos;
                        return true; // if we found an empty cell adjacent to the sides, return
                    }
                }

                /*If there was no space around adjacent sides then to prevent lockout it's possible that there is
                a space to fit the module in the diagonals
                */
                if(!secondSearch)
                {
                    // The corner pass also yields side cells, but those already failed above, so
                    // only corners can match here.
                    foreach(Vec2 pos in GetPositionsAround(controller, true))
                    {
                        if(IsValidEmptyPosition(pos))
                        {
                            secondSearch = true;
                            secondSearchResult = pos;
                            break;
                        }
                    }
                }
            }

            if(secondSearch)
            {
                result = secondSearchResult;
                return true;
            }

            result = Vec2.zero;
            return false;
        }

        /// <summary>
        /// Yields the ring of cells around the controller's footprint, skipping the footprint and,
        /// unless includeCorners is set, the four corner cells. For a 2 by 1 module at (4,6) it
        /// yields (3,6), (4,5), (4,7), (5,5), (5,7) and (6,6). Coordinates may fall outside the
        /// grid, so callers must bounds-check. Because it is an iterator, its body runs only when
        /// enumerated.
        /// </summary>
        public IEnumerable<Vec2> GetPositionsAround(BaseGridPositionableController ctrl, bool includeCorners = false)
        {
            Vec2 modSize = new Vec2(ctrl.GridSize);
            Vec2 modPos = new Vec2(ctrl.GridPos);

            for(int x = modPos.X - 1; x <= modPos.X + modSize.X; ++x)
            {
                for(int y = modPos.Y - 1; y <= modPos.Y + modSize.Y; ++y)
                {
                    /*for every position skip if it's occupied by the mod itself*/ 
                    if (x >= modPos.X && x < modPos.X + modSize.X && y >= modPos.Y && y < modPos.Y + modSize.Y)
                        continue;

                    /* skip the corners for the first run to enforce visual connection on cheats etc...*/
                    if(!includeCorners)
                    {
                        if(x == (modPos.X - 1) && y == (modPos.Y - 1))
                            continue;

                        if(x == (modPos.X + modSize.X) && y == (modPos.Y + modSize.Y))
                            continue;

                        if(x == (modPos.X + modSize.X) && y == (modPos.Y - 1))
                            continue;

                        if(x == (modPos.X - 1) && y == (modPos.Y + modSize.Y))
                            continue;
                    }

                                   
                    yield return new Vec2(x,y);

                }
            }

            yield break;
        }

        public bool IsPositionInGridBounds(Vec2 pos)
        {
            return (pos.X >= 0 && pos.X < GRID_SIZE && pos.Y >= 0 && pos.Y < GRID_SIZE) ? true : false;
        }

        /// <summary>
        /// Checks bounds before indexing, so the map is never read out of range; any empty cell
        /// passes, powered or not.
        /// </summary>
        public bool IsValidEmptyPosition(Vec2 pos)
        {
            return (IsPositionInGridBounds(pos) && mPowerMap[pos.X, pos.Y].empty);
        }

        /// <summary>
        /// Picks uniformly from the first non-empty list in priority order. A Production module
        /// tries the linking-mining list, then the mining list; any module then tries the linking
        /// list, then all powered cells; otherwise it takes the first empty cell. Random.Range with
        /// int arguments excludes its maximum, so a list of 3 gives index 0, 1 or 2, and a
        /// single-entry list skips the random call.
        /// </summary>
        public Vec2 RandomallyDetermineCell()
        {
            Vec2 location = new Vec2(0,0);
            int numValidLocations = 0;

            if (mIsResourceMod && mPoweredLinkingMiningCells.Count > 0)
            {
                numValidLocations = mPoweredLinkingMiningCells.Count;
                int randVal = 0;
                if (numValidLocations > 1)
                {
                    randVal = UnityEngine.Random.Range(0, numValidLocations);
                }
                
                location = mPoweredLinkingMiningCells[randVal];
            }
            else if (mIsResourceMod && mPoweredMiningCells.Count > 0)
            {
                numValidLocations = mPoweredMiningCells.Count;
                int randVal = 0;
                if (numValidLocations > 1)
                {
                    randVal = UnityEngine.Random.Range(0, numValidLocations);
                }

                location = mPoweredMiningCells[randVal];
            }
            else if (mPoweredLinkingCells.Count > 0)
            {
                numValidLocations = mPoweredLinkingCells.Count;
                int randVal = 0;
                if (numValidLocations > 1)
                {
                    randVal = UnityEngine.Random.Range(0, numValidLocations);
                }

                location = mPoweredLinkingCells[randVal];
            }
            else if (mPoweredCells.Count > 0)
            {
                numValidLocations = mPoweredCells.Count;
                int randVal = 0;
                if (numValidLocations > 1)
                {
                    randVal = UnityEngine.Random.Range(0, numValidLocations);
                }

                location = mPoweredCells[randVal];
            }
            else
            {
                location = PickRandomEmptyCell();
            }

            return location;
        }

        /// <summary>
        /// Scans x then y and returns the first empty cell, so the result is always the same for a
        /// given map; with no empty cell it returns (0,0) even though that cell is occupied.
        /// </summary>
        Vec2 PickRandomEmptyCell()
        {
            for (int wd = 0; wd < GRID_SIZE; ++wd)
            {
                for (int ht = 0; ht < GRID_SIZE; ++ht)
                {
                    if (mPowerMap[wd,ht].empty)
                    {
                        return new Vec2(wd, ht);
                    }
                }
            }

            return new Vec2(0, 0);
        }
    }
}
