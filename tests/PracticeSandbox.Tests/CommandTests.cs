using PracticeSandbox;
using Xunit;

namespace PracticeSandbox.Tests
{
    [Collection("game")]
    public class CommandTests
    {
        [Fact]
        public void CommandOutsidePracticeIsRefused()
        {
            Assert.Equal("Practice mode is not active.", PracticeController.HandleCompactPracticeCommand("heal", false));
            Assert.Null(PracticeController.HandleCompactPracticeCommand("heal", true));
        }
    }
}
