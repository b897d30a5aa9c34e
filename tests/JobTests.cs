using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs, run through the scene that the start builds.</summary>
public class JobTests
{
    [Fact]
    public void OpeningCameraMoveReachesItsEndIn25Seconds()
    {
        Host.Start(online: true);
        Player.Wait(12.5f);
        Assert.InRange(Camera.main.transform.position.z, -1000 + 1, -650 - 1);
        Player.Wait(13);
        Assert.Equal(new Vector3(1, 1, -650), Camera.main.transform.position);
    }
}
