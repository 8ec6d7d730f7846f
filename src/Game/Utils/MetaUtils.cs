/*
 * Converts positions between planet or sector space and board indices, where y is flipped and one
 * index spans 10 points. It also derives sector facts from map ids: the hundreds part names the
 * sector, and a multiple of 100 is the sector map itself.
 */
using Lib.Engine.GameData;
using DataContext = Lib.Engine.GameData.Context;
using UnityEngine;
using Game.Utils;

namespace Game.Utils
{
    public static class MetaUtils
    {
        public static Vector2 PlanetToUserCoord(Vector2 pos, float planetWidth, float planetHeight)
        {
            // Positions are clamped to the planet first; width 720, height 200 and position (180,
            // 50) give (floor(360 * 180 / 720), floor(150 / 10)) = (90, 15).
            float x = Mathf.Clamp(pos.x, 0, planetWidth);
            float y = Mathf.Clamp(pos.y, 0, planetHeight);
            return new Vector2(
                    Mathf.Floor(360 * x / planetWidth), // board width = 360 as an index
                    Mathf.Floor((planetHeight - y) / 10f)); // 10 points per index on the y board
        }

        public static Vector2 UserToPlanetCoord(Vector2 pos, float planetWidth, float planetHeight)
        {
            // Inverse of PlanetToUserCoord up to the floor: (90, 15) with width 720 and height 200
            // returns (180, 50).
            return new Vector2(pos.x * planetWidth / 360f,
                    planetHeight - pos.y * 10f);
        }

        public static Vector2 UserToSectorCoord(Vector2 pos, float sectorWidth, float sectorHeight)
        {
            return new Vector2(
                    pos.x * 10f,
                    sectorHeight - pos.y * 10f);
        }

        public static Vector2 SectorToUserCoord(Vector2 pos, float sectorWidth, float sectorHeight)
        {
            return new Vector2(
                    Mathf.Floor(pos.x / 10f), // 10 points per index on the x board
                    Mathf.Floor((sectorHeight - pos.y) / 10f)); // 10 points per index on the y board
        }

        public static bool IsSectorMap(this int mapId)
        {
            return (mapId % 100) == 0;
        }

        public static bool IsInSameSector(int mapId1, int mapId2)
        {
            return mapId1 / 100 == mapId2 / 100;
        }

        public static int GetSectorMap(int mapId)
        {
            return mapId - mapId % 100;
        }

        public static int GetSectorIndex(int mapId)
        {
            int sectorMap = GetSectorMap(mapId);
            // A map id below 100 gives a sector map of 0 or less, which is treated as sector map
            // 100.
            if (sectorMap <= 0)
                sectorMap = 100;

            DataContext globalVars = DataContext.Root.Get("global.vars");
            int numOfPlanetsInSector = globalVars.GetValueOrElse("planetsPerSector", 100);
            int numOfSectorsInCluster = globalVars.GetValueOrElse("sectorsPerCluster", 10);

            // With the defaults of 100 planets per sector and 10 sectors per cluster, map 1234
            // gives sector map 1200, 1200 / 100 % 10 = 2, and a result of (2 - 1) % 9 = 1. A
            // cluster index of 0 gives -1, because C# keeps the sign in %.
            int sectorClusterIndex = sectorMap / numOfPlanetsInSector % numOfSectorsInCluster;

            return (sectorClusterIndex - 1) % 9;
        }
    }
}
