using Xunit;

namespace WIFCore.Tests
{
    /// <summary>One test a job of jobs.md, from the start through the Browser.</summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheMenuAndTheHomePage()
        {
            using (var session = new Session().Open())
            {
                string page = session.ShowUntil("tooltip=\"Clock\"", "_extensionsButton", "lab-controller : ");
                Assert.Contains("image=Images/NI_Logo_White.png", page);
                Assert.Contains("_homeButton tag=\"Home\" checked", page);
                Assert.Contains("image=http://127.0.0.1:" + session.Port + "/WIF/Clock/Icon.png", page);
                Assert.DoesNotContain("tooltip=\"Log\"", page);
                Assert.Contains("WIFCorePage", page);
            }
        }
    }
}
