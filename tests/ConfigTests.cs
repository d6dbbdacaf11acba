using PelroTec.Operator;

namespace PelroTec.Tests;

public class ConfigTests
{
    [Fact]
    public void HostConfig_keeps_its_device_key_once_made()
    {
        using var kept = new KeptHostConfig();
        var cfg = new HostConfig { Name = "Kasa-1", ConnectId = "123456789" };
        // The key made here must come back unchanged after Save and Load, and it is 64 characters
        // long.
        var key = cfg.DeviceKey();
        cfg.Save();

        var again = HostConfig.Load()!;
        Assert.Equal("Kasa-1", again.Name);
        Assert.Equal(key, again.DeviceKey());
        Assert.Equal(64, key.Length);
    }
}
