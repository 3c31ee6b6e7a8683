// Stand-in for the outside program of the Test page's pipe ("Com") test, which is not part of this
// repository: it sends images to the app and prints the class index the app answers for each.
// It speaks the protocol as ComFeeder (SolviTra.Core/src/NN/Trainer/ComFeeder.cs) reads and
// writes it. ComFeeder is the client end of the local named pipe "ClassificationPipe", so this
// program is the server end. All integers are Int32 in BitConverter (little-endian) order.
//   request, sent in one write (ComFeeder reads it by its lengths, of any size):
//     image count, then for each image its byte length and its encoded bytes (PNG or BMP; the app
//     decodes them with its project's image channels)
//   answer: result count, then one class index (arg max of the net's outputs) per image
// Each image named on the command line goes as a request of its own, in order.
// Run: dotnet run --project stubs/ComPipeClient -- a.png b.png
// and press ComStart on the Test page with a classification model loaded (either order).
using System.IO.Pipes;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ComPipeClient <image file> [<image file> ...]");
    return 1;
}

using var pipe = new NamedPipeServerStream("ClassificationPipe", PipeDirection.InOut, 1,
    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
Console.WriteLine("Waiting for the app on pipe ClassificationPipe (Test page: ComStart)...");
pipe.WaitForConnection();

foreach (var path in args)
{
    var image = File.ReadAllBytes(path);
    var request = new byte[8 + image.Length];
    BitConverter.GetBytes(1).CopyTo(request, 0);
    BitConverter.GetBytes(image.Length).CopyTo(request, 4);
    image.CopyTo(request, 8);
    pipe.Write(request);
    pipe.Flush();

    var count = new byte[4];
    pipe.ReadExactly(count);
    var results = new byte[4 * BitConverter.ToInt32(count)];
    pipe.ReadExactly(results);
    var classIndexes = Enumerable.Range(0, results.Length / 4).Select(i => BitConverter.ToInt32(results, 4 * i));
    Console.WriteLine($"{path}: {string.Join(" ", classIndexes)}");
}
return 0;
