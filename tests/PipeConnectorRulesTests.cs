using PipeConnector;

namespace Tests;

public class PipeConnectorRulesTests
{
    /// <summary>Hands out at most three bytes per read, as a pipe may deliver a longer message in pieces.</summary>
    sealed class Chunks(byte[] data) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 3)]);
    }

    /// <summary>Pipe reading from a byte stream; a handler throws on "bad"; Kill ends the read loop as the real pipes' Kill does.</summary>
    sealed class StreamPipe : Pipe
    {
        public readonly List<string> Received = new();
        public bool Killed;
        public StreamPipe(byte[] data) => in_stream = new StreamString(new Chunks(data));
        public override event NewDataEventHandler NewDataEvent { add { } remove { } }
        protected override void OnNewData(NewDataEventArgs e)
        {
            if (e.Data == "bad") throw new OverflowException();
            Received.Add(e.Data);
        }
        public override void Close() { }
        public override void Kill() { Killed = true; closing = true; }
    }

    sealed class StreamClient : PipeClient
    {
        public StreamClient(byte[] data) => in_stream = new StreamString(new MemoryStream(data));
    }

    static byte[] Messages(params string[] messages)
    {
        var stream = new MemoryStream();
        foreach (string m in messages) new StreamString(stream).WriteString(m);
        return stream.ToArray();
    }

    [Fact]
    public void ReadDataTakesWholeMessagesAndEndsWhenThePipeCloses()
    {
        string longer = "Filtered:\n" + string.Concat(Enumerable.Repeat("1.5\t-2\n", 40));
        byte[] data = Messages(longer, "bad", "Session:\nASL5000\t2\t");
        foreach (int cut in new[] { 0, 5 })   // closed after the last message, or inside it
        {
            var pipe = new StreamPipe(data[..^cut]);
            var reader = new Thread(pipe.ReadData) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(5000));
            Assert.True(pipe.Killed);
            Assert.Equal(cut == 0 ? new[] { longer, "Session:\nASL5000\t2\t" } : new[] { longer }, pipe.Received);
        }
    }

    [Fact]
    public void ReadOnceWithNoHandlerSubscribedDropsTheMessage()
    {
        new StreamClient(Messages("Session:\n2")).ReadOnce();
    }
}
