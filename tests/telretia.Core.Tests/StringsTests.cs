using telretia.Core;
using Xunit;

namespace telretia.Core.Tests
{
    public class StringsTests
    {
        [Fact]
        public void EmbeddedEnglishTextIsFoundAndUnknownKeysGiveNullToTheLoader()
        {
            i18n.Initialize();
            Assert.Equal("Update", i18n.GetString("Update_Title"));
            Assert.Equal("[No_Such_Key]", i18n.GetString("No_Such_Key"));

            var runtime = new TelretiaRuntime();
            Assert.Equal("Live development", runtime.GetString("LiveReload_Panel"));
            Assert.Null(runtime.GetString("No_Such_Key"));
        }
    }
}
