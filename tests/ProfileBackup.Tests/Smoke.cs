using Xunit;
public class Smoke { [Fact] public void Works() => Assert.Equal("1 KB", VELNENEX.ProfileBackup.Core.Fmt.Size(1024)); }
