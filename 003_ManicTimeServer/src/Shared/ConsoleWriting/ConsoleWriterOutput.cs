namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>Plain console output: errors to standard error, the rest to standard output.</summary>
public class ConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        if (lineEnding == ConsoleLineEnding.Endl)
            writer.WriteLine(entry);
        else
            writer.Write(entry);
    }
}
