/*
 * Exercises sign image handling end to end. ManagedSigns serves in-memory images from a local
 * server, places each sign prefab with an "img=" category string, starts the host and lets 0.2 s
 * pass. The tests then inspect FileStorage and the entities' texture slots. They check slot order,
 * one download per URL, a failed fetch, GIF frame timing over simulated time, and removal of
 * stored images at shutdown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SignTests : Server
{
    /// <summary>
    /// Reads the private _overlayTextureCrc field by reflection; the unbox to uint throws if that
    /// field's type ever changes.
    /// </summary>
    private static uint Overlay(PhotoFrame frame) => (uint)typeof(PhotoFrame).GetField("_overlayTextureCrc", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(frame);

    /// <summary>
    /// Signs are placed 10 units apart on x (10, 20, 30…). Paths are de-duplicated before going
    /// into ManagedPrefabs, and the 0.2 s wait gives downloads time to finish before any assertion.
    /// </summary>
    private void ManagedSigns(params (string path, string category)[] signs)
    {
        // b.jpg is a.png plus one trailing byte, so the two stored files can be told apart.
        var prefix = Serve(new Dictionary<string, byte[]> { ["a.png"] = Png, ["b.jpg"] = Png.Concat(new byte[] { 1 }).ToArray(), ["anim.gif"] = Gif });
        Config(c => { c.URLPrefix = prefix; c.ManagedPrefabs.AddRange(signs.Select(s => s.path).Distinct()); });
        var x = 0;
        foreach (var (path, category) in signs) Prefab(path, x += 10, 0, category);
        ServerHost.Start();
        ServerHost.Wait(0.2f);
    }

    [Fact]
    public void SignImages_DownloadedOnceStoredAndSetInSlotOrder()
    {
        ManagedSigns((DoubleSign, "img=" + Hex("a.png") + "img=" + Hex($"b.jpg")),
                     (Frame, "img=" + Hex("a.png") + ":x"),
                     (Sign, "img=" + Hex("missing.png")));

        var sign = One<Signage>(DoubleSign);
        var frame = One<PhotoFrame>(Frame);
        var files = FileStorage.server.Files;
        // Files is keyed by (texture id, entity net id); slot 0 holding a.png and slot 1 holding
        // b.jpg shows entries fill slots in the order they appear.
        Assert.Equal(new[] { files[(sign.textureIDs[0], sign.net.ID.Value)], files[(sign.textureIDs[1], sign.net.ID.Value)] }, new[] { Png, Png.Concat(new byte[] { 1 }).ToArray() });
        Assert.Equal(sign.textureIDs[0], Overlay(frame));
        // Two signs reference a.png, yet the server saw only one request for it.
        Assert.Equal(1, Requests["a.png"]);
        Assert.True(Logged("Sign Image Download Failed: http://127.0.0.1"));
        // After the failed download the sign still has its single slot, and it stays 0.
        Assert.Equal(new uint[] { 0 }, One<Signage>(Sign).textureIDs);
    }

    [Fact]
    public void AnimatedGif_ShowsEveryFrameForItsDelayAfterTheHold()
    {
        ManagedSigns((Neon, "img=" + Hex("anim.gif")));
        var sign = One<Signage>(Neon);
        uint Shown() => sign.textureIDs[0];

        // With the 0.2 s spent in ManagedSigns the clock reads 4.9 s with nothing shown, and the
        // first frame appears by 5.1 s. It holds through 5.5 s and the second frame shows by 5.7
        // s. That frame holds through 6.4 s, and by 6.7 s the first frame is back.
        ServerHost.Wait(4.7f);
        Assert.Equal(0u, Shown());
        ServerHost.Wait(0.2f);
        var first = Shown();
        Assert.NotEqual(0u, first);
        ServerHost.Wait(0.4f);
        Assert.Equal(first, Shown());
        ServerHost.Wait(0.2f);
        var second = Shown();
        Assert.NotEqual(first, second);
        ServerHost.Wait(0.7f);
        Assert.Equal(second, Shown());
        ServerHost.Wait(0.3f);
        Assert.Equal(first, Shown());
        // One stored file per GIF frame; cycling back to the first frame reuses its entry instead
        // of storing it again.
        Assert.Equal(2, FileStorage.server.Files.Count);
    }

    [Fact]
    public void Shutdown_RemovesStoredSignImages()
    {
        ManagedSigns((Sign, "img=" + Hex("a.png")));
        Assert.Single(FileStorage.server.Files);

        ServerMgr.Instance.Shutdown();

        Assert.Empty(FileStorage.server.Files);
    }
}
