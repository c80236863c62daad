/*
 * Checks a cargo ship's route. With a cargo path blob in the map, the ocean patrol route becomes
 * its three nodes; without one, the route object is kept and the ship targets its own closest
 * node.
 */
using System.Linq;
using Core.Deployables;
using ProtoBuf;
using UnityEngine;
using Xunit;

public class CargoPathTests : Server
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CargoShip_PutOnMapPathAtNearestNodeElseKeepsRoute(bool mapHasPath)
    {
        var nodes = new[] { new VectorData(-100, 0, 0), new VectorData(0, 0, 100), new VectorData(100, 0, 0) };
        if (mapHasPath) Blob(new SerializedCargoPathData { nodes = nodes.ToList() });
        Prefab(Crate, 10, 10);
        ServerHost.Start();
        var route = TerrainMeta.Path.OceanPatrolFar;

        var ship = Spawn<CargoShip>(CargoShipPrefab, 10, 90);

        Assert.True(Logged(mapHasPath ? "Cargo Path Nodes: 3" : "No Custom cargo path found"));
        if (mapHasPath)
        {
            Assert.Equal(nodes.Select(n => (Vector3)n), TerrainMeta.Path.OceanPatrolFar);
            // Node 1, at (0, 0, 100), is about 14 units from the ship at (10, 0, 90), the nearest
            // of the three.
            Assert.Equal(1, ship.targetNodeIndex);
        }
        else
        {
            Assert.Same(route, TerrainMeta.Path.OceanPatrolFar);
            Assert.Equal(ship.GetClosestNodeToUs(), ship.targetNodeIndex);
        }
    }
}
