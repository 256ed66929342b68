/*
 * Checks that GameObjectGenerator.GenerateAsync rejects a file that starts with no known header,
 * for both a longer text and a two-character one, and that the NotSupportedHeaderException message
 * is the file path.
 */
using System.IO;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.AssetGenerator;
using Xunit;

namespace AssetGenerator.Tests
{
    public class HeaderTests
    {
        [Theory]
        [InlineData("PNG.not a model")]
        [InlineData("HE")]
        public async Task GenerateAsync_RefusesAnUnknownHeader(string content)
        {
            var path = Path.Combine(TestFiles.NewFolder(), "unknown.bin");
            File.WriteAllText(path, content);

            var error = await Assert.ThrowsAsync<NotSupportedHeaderException>(() => GameObjectGenerator.GenerateAsync(path));
            Assert.Equal(path, error.Message);
        }
    }
}
