/*
 * Queues the byte chunks that arrive from the other side during a paste and hands them to the
 * shell as it reads. Push and Complete fill the queue, Read drains it in order, and Cancel runs
 * the supplied callback and then ends the queue so that a waiting Read returns.
 */
namespace PelroTec.Agent;

/// <summary>Yapıştırırken karşı taraftan gelen parçaları kuyruklayan okuyucu; parçalar okuma sırasında kabuğa aktarılır</summary>
public sealed class RemoteFile
{
    private readonly System.Action _cancel;
    private readonly System.Collections.Concurrent.BlockingCollection<byte[]> _q = new();
    private byte[]? _cur;
    private int _pos;

    public RemoteFile(long size, System.Action cancel) {
        _cancel = cancel;
        Size = size;
    }

    public long Size { get; }

    public long Position { get; private set; }

    /// <summary>
    /// Chunks pushed after Complete or Cancel are dropped.
    /// </summary>
    internal void Push(byte[] data) {
        if (!_q.IsAddingCompleted) {
            _q.Add(data);
        }
    }

    internal void Complete() => _q.CompleteAdding();

    /// <summary>
    /// Fills up to count bytes across chunk boundaries. It stops early once some bytes are copied
    /// and no chunk is waiting. For example, with queued chunks of 3 and 5 bytes, Read(6) returns 6
    /// and leaves 2 bytes. A following Read(6) returns those 2 if the queue is empty. It returns 0
    /// at the end of the data, and throws if no chunk arrives within two minutes while the queue is
    /// still open.
    /// </summary>
    public int Read(byte[] buffer, int count)
    {
        var total = 0;
        while (total < count) {
            if (_cur is null || _pos >= _cur.Length) {
                if (total > 0 && _q.Count == 0) {
                    break;
                }
                if (!_q.TryTake(out _cur, System.TimeSpan.FromMinutes(2))) {
                    if (_q.IsCompleted) {
                        break;
                    }
                    throw new System.IO.IOException("Karşı taraftan veri gelmiyor.");
                }
                _pos = 0;
            }
            var n = System.Math.Min(count - total, _cur.Length - _pos);
            System.Buffer.BlockCopy(_cur, _pos, buffer, total, n);
            _pos += n;
            total += n;
        }
        Position += total;
        return total;
    }

    public void Cancel()
    {
        _cancel();
        Complete();
    }
}
