using Renci.SshNet;
using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

/// <summary>The file panel's link-safe remote primitives and move bookkeeping, against the local sshd.</summary>
public sealed class SftpMoveTests : IDisposable
{
    private readonly SftpClient _sftp;
    private readonly string _root;

    public SftpMoveTests()
    {
        string Need(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: tests/services/openssh.sh starts the server");
        _sftp = new SftpClient("127.0.0.1", int.Parse(Need("TM_TEST_SSH_PORT")), Need("TM_TEST_SSH_USER"), Need("TM_TEST_SSH_PASSWORD"));
        _sftp.Connect();
        _root = _sftp.WorkingDirectory + "/tm-move-" + Guid.NewGuid().ToString("N");
        _sftp.CreateDirectory(_root);
        _sftp.CreateDirectory(_root + "/dir");
        _sftp.WriteAllText(_root + "/dir/target.txt", "keep me");
        _sftp.SymbolicLink(_root + "/dir/target.txt", _root + "/file-link");
        _sftp.SymbolicLink(_root + "/dir", _root + "/dir-link");
    }

    public void Dispose()
    {
        // SftpClient.DeleteFile would follow the links, so the test folder goes with one rm.
        using (var ssh = new SshClient(_sftp.ConnectionInfo))
        {
            ssh.Connect();
            ssh.RunCommand("rm -rf '" + _root + "'");
        }
        _sftp.Dispose();
    }

    [Fact]
    public void LinksAreReadRemovedAndRenamedThemselvesNeverTheirTargets()
    {
        Assert.True(SftpNoFollow.NoFollowAttributes(_sftp, _root + "/file-link")!.IsSymbolicLink);
        Assert.Null(SftpNoFollow.NoFollowAttributes(_sftp, _root + "/missing"));
        Assert.Throws<IOException>(() => SftpNoFollow.NoFollowDeleteDirectory(_sftp, _root + "/dir-link"));
        Assert.Throws<IOException>(() => SftpNoFollow.NoFollowDeleteFile(_sftp, _root + "/dir"));

        SftpNoFollow.NoFollowRenameFile(_sftp, _root + "/file-link", _root + "/renamed-link");
        Assert.True(SftpNoFollow.NoFollowAttributes(_sftp, _root + "/renamed-link")!.IsSymbolicLink);
        SftpNoFollow.NoFollowDeleteFile(_sftp, _root + "/renamed-link");
        Assert.False(SftpNoFollow.NoFollowExists(_sftp, _root + "/renamed-link"));
        Assert.Equal("keep me", _sftp.ReadAllText(_root + "/dir/target.txt"));

        // A destination that leads back into the source through a link is inside it.
        Assert.True(SftpNoFollow.IsSelfOrInside(_sftp, _root + "/dir", _root + "/dir-link/new/deeper"));
        Assert.False(SftpNoFollow.IsSelfOrInside(_sftp, _root + "/dir", _root + "/dirx"));
    }

    [Fact]
    public void MovedFolderIsRemovedOnlyWhereItIsReachedWithoutALink()
    {
        var check = new MovedSourceCheck(_root + "/");
        Assert.True(check.Reached(_sftp, _root + "/dir/target.txt", directoryPass: false));
        Assert.True(check.Reached(_sftp, _root + "/dir", directoryPass: true));
        Assert.True(check.Reached(_sftp, _root + "/dir-link", directoryPass: false));   // the link itself may go
        Assert.False(check.Reached(_sftp, _root + "/dir-link/target.txt", directoryPass: false));
        Assert.False(check.Reached(_sftp, _root + "/dir-link", directoryPass: true));
        Assert.False(check.Reached(_sftp, _root + "x/dir", directoryPass: false));
    }

    [Fact]
    public void SourceGoesOnlyWhenEveryFileArrivedOverTheSameConnection()
    {
        var remote = new DirectoryMove(1, MoveSide.Remote, _root + "/dir", "dir", "s1");
        remote.NoteDirectory(_root + "/dir");
        remote.NoteDirectory(_root + "/dir/sub");
        remote.NoteQueued(_root + "/dir/a", null, 10);
        remote.NoteQueued(_root + "/dir/sub/b", null, 11);
        remote.NoteFinished(10, true);
        Assert.IsType<MoveDecision.Pending>(DirectoryMove.Decide(remote, "s1"));
        remote.NoteRequeued(11, 12);
        remote.NoteFinished(11, true);                      // the old id no longer counts
        Assert.Equal(new DirectoryMoveState(2, 1, 1, 0), remote.State);
        remote.NoteFinished(12, true);
        var delete = Assert.IsType<MoveDecision.DeleteRemote>(DirectoryMove.Decide(remote, "s1"));
        Assert.Equal([_root + "/dir/sub", _root + "/dir"], delete.Directories);
        Assert.IsType<MoveDecision.KeepSessionGone>(DirectoryMove.Decide(remote, "s2"));

        var failed = new DirectoryMove(2, MoveSide.Remote, "/x", "x", "s1");
        failed.NoteQueued("/x/a", null, 1);
        failed.NoteFinished(1, false);
        Assert.Equal(new MoveDecision.KeepFailed("x", 1, 1), DirectoryMove.Decide(failed, "s1"));

        // A local file changed after it was queued stays, with the folder that holds it.
        var dir = Directory.CreateTempSubdirectory("tm-move-");
        try
        {
            var sent = Path.Combine(dir.FullName, "sent.txt");
            var edited = Path.Combine(dir.FullName, "edited.txt");
            File.WriteAllText(sent, "a");
            File.WriteAllText(edited, "b");
            var local = new DirectoryMove(3, MoveSide.Local, dir.FullName, "d", null);
            local.NoteQueued(sent, DirectoryMove.LocalStamp(sent), 1);
            local.NoteQueued(edited, DirectoryMove.LocalStamp(edited), 2);
            local.NoteFinished(1, true);
            local.NoteFinished(2, true);
            File.AppendAllText(edited, "more");
            var decision = Assert.IsType<MoveDecision.DeleteLocal>(DirectoryMove.Decide(local, null));
            Assert.Equal([sent], decision.Files);
            Assert.Equal([edited], decision.Changed);
            local.NoteSkipped();
            Assert.IsType<MoveDecision.KeepSkipped>(DirectoryMove.Decide(local, null));
        }
        finally { dir.Delete(true); }
        Assert.Equal([4, 7], DirectoryMove.GroupIdsOf([4, null, 7, 4]));
    }
    [Fact]
    public void TransferWaitReportsProgressStopsOnCancelAndNamesALostConnection()
    {
        var data = new byte[300_000];
        new Random(7).NextBytes(data);
        _sftp.WriteAllBytes(_root + "/big.bin", data);

        var seen = new List<ulong>();
        using var target = new MemoryStream();
        using (var counting = new TransferProgressStream(target, seen.Add, CancellationToken.None, leaveOpen: true))
            SftpStalledTransfer.Wait(_sftp, _sftp.DownloadFileAsync(_root + "/big.bin", counting, CancellationToken.None),
                CancellationToken.None, () => { }, ex => throw new Xunit.Sdk.XunitException("lost: " + ex.Message));
        Assert.Equal(data, target.ToArray());
        Assert.Equal((ulong)data.Length, seen[^1]);

        using var stop = new CancellationTokenSource(200);
        Assert.ThrowsAny<OperationCanceledException>(() =>
            SftpStalledTransfer.Wait(_sftp, new TaskCompletionSource().Task, stop.Token, () => { }, _ => { }));

        // A client whose connection goes while it is waited on ends the wait as a loss.
        Exception? reported = null;
        var waiting = new TaskCompletionSource().Task;
        _ = Task.Delay(300).ContinueWith(_ => _sftp.Disconnect());
        var thrown = Assert.ThrowsAny<Exception>(() =>
            SftpStalledTransfer.Wait(_sftp, waiting, CancellationToken.None, () => { }, ex => reported = ex));
        Assert.Same(thrown, reported);
        _sftp.Connect();
    }
}
