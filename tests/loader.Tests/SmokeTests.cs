using Xunit;
namespace loader.Tests { public class SmokeTests { [Fact] public void Runs() { Assert.True(true); } } }
