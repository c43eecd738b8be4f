namespace SolriRex;

public class DeviceIdentityTests
{
    [Fact]
    public void IsStableLowercaseHex()
    {
        string id = DeviceIdentity.Get();
        Assert.Matches("^[0-9a-f]{64}$", id);
        // The same id is expected on every call, since it is sent with every API request.
        Assert.Equal(id, DeviceIdentity.Get());
    }
}
