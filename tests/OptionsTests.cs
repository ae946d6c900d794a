using static EnglishSquares.Battles;

namespace EnglishSquares;

public class OptionsTests
{
    [Fact]
    public void ShippedDefaultsAreReadAndChangesAreWrittenWholeOverTheOldFile()
    {
        Map map = Shipped();
        // es_options.xml is read from the test output folder and holds the shipped defaults.
        map.ReadOptions(Path.Combine(AppContext.BaseDirectory, "es_options.xml"));
        Assert.Equal((playerControlEnum.Human, playerControlEnum.Computer, AiRank.Captain, enumCharacter.Neutral, unitCommands.MoveAndFire),
            (map.player1Control, map.player2Control, map.computerRank, map.computerStance, map.commands));
        // A unique temp file leaves the user's own options and other runs untouched.
        string path = Path.Combine(Path.GetTempPath(), $"es-options-{Guid.NewGuid():N}.xml");
        try
        {
            GameFiles.WriteXml(path, map.WriteOptions);
            (map.player1Control, map.player2Control, map.computerRank, map.computerStance, map.commands) =
                (playerControlEnum.Computer, playerControlEnum.Human, AiRank.Marshal, enumCharacter.Suicidal, unitCommands.FireOnly);
            // This write lands over the first file, so the read-back passes only if the old
            // content is replaced whole.
            GameFiles.WriteXml(path, map.WriteOptions);
            // A fresh map makes every value come from the file, not from the fields set above.
            Map read = Shipped();
            read.ReadOptions(path);
            Assert.Equal((playerControlEnum.Computer, playerControlEnum.Human, AiRank.Marshal, enumCharacter.Suicidal, unitCommands.FireOnly),
                (read.player1Control, read.player2Control, read.computerRank, read.computerStance, read.commands));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
