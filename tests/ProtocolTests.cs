/*
 * Unit tests of the plugin's protocol and bookkeeping types apart from the host: snapshot
 * encoding, acceptance of received snapshots, send scheduling, join readiness and the legacy
 * offset file. Times are plain seconds passed in, so each step is checked at exact instants.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nightmare.REPO.Core;
using Xunit;

namespace Nightmare.REPO.UpgradeShare.Tests;

public sealed class ProtocolTests
{
    /// <summary>
    /// Rows playerUpgrade0, playerUpgrade1 and so on differ only by key; another shared value makes
    /// a changed snapshot, and -1 an invalid one.
    /// </summary>
    private static UpgradeHistorySnapshot Snapshot(int shared, int rows = 1) => new("session", "Quelle",
        Enumerable.Range(0, rows).Select(i => new UpgradeHistoryRow("playerUpgrade" + i, "Name", 1, 2, shared, 4, -1, true, 7, 12.5, "Teilen an · Regel")));

    [Fact]
    public void EncodeDecodeRoundTripsAndRejectsBadInput()
    {
        byte[] bytes = HistoryProtocol.Encode(Snapshot(3));
        UpgradeHistorySnapshot decoded = HistoryProtocol.Decode(bytes);
        Assert.Equal("session", decoded.Session);
        Assert.Equal(Snapshot(3).Rows, decoded.Rows);
        // A byte too few, a byte too many, more than MaxBytes or a negative shared count each
        // decode to null; only too many rows throw, and on encoding.
        Assert.Null(HistoryProtocol.Decode(bytes[..^1]));
        Assert.Null(HistoryProtocol.Decode([.. bytes, 0]));
        Assert.Null(HistoryProtocol.Decode(new byte[HistoryProtocol.MaxBytes + 1]));
        Assert.Null(HistoryProtocol.Decode(HistoryProtocol.Encode(Snapshot(-1))));
        Assert.Throws<InvalidDataException>(() => HistoryProtocol.Encode(Snapshot(0, HistoryProtocol.MaxRows + 1)));
    }

    [Fact]
    public void InboxTakesOnlyNewerSnapshotsFromTheMasterForThisPlayer()
    {
        var inbox = new HistoryInbox();
        byte[] bytes = HistoryProtocol.Encode(Snapshot(1));
        // The two refused calls differ from the accepted one only in the first number or the first
        // id; the same snapshot again at time 5 is not newer.
        Assert.False(inbox.Accept(2, 1, "22", "22", 1, bytes, 0));
        Assert.False(inbox.Accept(1, 1, "33", "22", 1, bytes, 0));
        Assert.True(inbox.Accept(1, 1, "22", "22", 1, bytes, 0));
        Assert.False(inbox.Accept(1, 1, "22", "22", 1, bytes, 5));
        // Received at 0, it reads 10 s old at 10 and is gone by 15.5; a touch with the matching
        // fifth argument at 15 renews it until at least 20, while one with 2 matches nothing.
        Assert.Contains("10 s", inbox.Current(10).Source);
        Assert.Null(inbox.Current(15.5f));
        Assert.False(inbox.Touch(1, 1, "22", "22", 2, 15));
        Assert.True(inbox.Touch(1, 1, "22", "22", 1, 15));
        Assert.NotNull(inbox.Current(20));
    }

    [Fact]
    public void DeliverySendsFullOnChangeOrAgeAndHeartbeatsModernReceivers()
    {
        var delivery = new HistoryDelivery();
        Assert.Equal(HistorySend.Full, delivery.Due(Snapshot(1), 0, false));
        delivery.Sent(Snapshot(1), 1, 0, HistorySend.Full);
        // After a full send at 0 the unchanged snapshot is due again at 4 but not at 3, and a
        // changed one at once; with the last flag set an aged one gets a heartbeat, which restarts
        // the age, so nothing is due at 15.
        Assert.Equal(HistorySend.None, delivery.Due(Snapshot(1), 3, false));
        Assert.Equal(HistorySend.Full, delivery.Due(Snapshot(2), 3, false));
        Assert.Equal(HistorySend.Full, delivery.Due(Snapshot(1), 4, false));
        Assert.Equal(HistorySend.Heartbeat, delivery.Due(Snapshot(1), 10, true));
        delivery.Sent(Snapshot(1), 1, 10, HistorySend.Heartbeat);
        Assert.Equal(HistorySend.None, delivery.Due(Snapshot(1), 15, true));
    }

    [Fact]
    public void JoinReadinessWaitsTheDelayAndStartsOverOnLossOrRejoin()
    {
        var readiness = new JoinReadiness();
        object avatar = new();
        // Ready at 0 with a 3 s delay allows catch-up from 3; losing readiness gives -1 remaining,
        // and a later observe with another third argument, the rejoin, makes it pending and
        // unsettled at 22.
        readiness.Observe("a", avatar, 2, true, 0, 3);
        Assert.False(readiness.CanCatchUp("a", 2.9f));
        Assert.True(readiness.CanCatchUp("a", 3));
        readiness.Observe("a", avatar, 2, false, 3, 3);
        Assert.False(readiness.Settled("a", 10));
        Assert.Equal(-1, readiness.Remaining("a", 10));
        readiness.Observe("a", avatar, 2, true, 10, 3);
        readiness.Complete("a");
        Assert.False(readiness.Pending("a"));
        readiness.Observe("a", avatar, 5, true, 20, 3);
        Assert.True(readiness.Pending("a"));
        Assert.False(readiness.Settled("a", 22));
    }

    [Fact]
    public void OffsetFallbackAppliesOnlyToTheSaveBytesItWasRecordedFor()
    {
        string root = Directory.CreateTempSubdirectory().FullName, save = Path.Combine(root, "saves", "s1", "s1.es3");
        BepInEx.Paths.ConfigPath = root;
        UnityEngine.Application.persistentDataPath = root;
        Directory.CreateDirectory(Path.GetDirectoryName(save));
        File.WriteAllText(save, "one");
        string folder = Directory.CreateDirectory(Path.Combine(root, "NM_Host_Tools_REPO", "Spielstaende")).FullName;
        File.WriteAllText(Path.Combine(folder, System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("s1"))) + ".json"),
            "{\"Format\":1,\"SaveId\":\"s1\",\"Revisions\":[{\"SaveSha256\":\"" + System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("one")))
            + "\",\"Stats\":[{\"SteamId\":\"22\",\"Stat\":\"k\",\"ActualAtSave\":5,\"Offset\":3}]}]}");
        var fallback = new OffsetFallback();
        fallback.Load("s1");
        // Offset 3 holds only for the recorded 5 and while the save keeps the bytes hashed in the
        // revision; after rewriting it, a reload finds nothing.
        Assert.True(fallback.Try("22", "k", 5, out int offset));
        Assert.Equal(3, offset);
        Assert.False(fallback.Try("22", "k", 6, out _));
        File.WriteAllText(save, "two");
        fallback.Load("s1");
        Assert.False(fallback.Try("22", "k", 5, out _));
    }
}
