/*
 * Checks the key functions on fixed data: the form and upper bound of keys, the key made from a
 * serial, the pairing of a serial with its key, and the bounds of a batch.
 */
using LMWebCreatorCommon;
using Xunit;

public class KeyUtilitiesTests
{
    /// <summary>
    /// 1 means accepted and 0 refused. 4294-9672-95 is the largest key accepted and one more is
    /// refused; a short group, a letter or null each fail on form.
    /// </summary>
    [Theory]
    [InlineData("4294-9672-95", 1)]
    [InlineData("4294-9672-96", 0)]
    [InlineData("1234-5678-9", 0)]
    [InlineData("1234-5a78-90", 0)]
    [InlineData(null, 0)]
    public void ValidateKey_checks_the_form_and_the_maximum(string key, int expected)
    {
        Assert.Equal(expected, KeyUtilities.ValidateKey(key));
    }

    [Fact]
    public void A_serial_and_its_key()
    {
        Assert.Equal("4294-9672-95", KeyUtilities.SKeyFromSSerial("0000-0000-00"));
        var key = KeyUtilities.SKeyFromSSerial("0000-0000-01");
        Assert.Equal("4294-9345-27", key);

        // A key validates only with the serial it was made from. An empty key fails, and an empty
        // serial gives an empty key.
        Assert.Equal(1, KeyUtilities.ValidateSerialAndAKey("0000-0000-01", key));
        Assert.Equal(0, KeyUtilities.ValidateSerialAndAKey("0000-0000-02", key));
        Assert.Equal(0, KeyUtilities.ValidateSerialAndAKey("0000-0000-01", ""));
        Assert.Equal("", KeyUtilities.SKeyFromSSerial(""));
    }

    /// <summary>
    /// With bounds 50 and 150, the digits 0000000050 are the lowest accepted, 49 falls below, and
    /// 0000000151 lies above.
    /// </summary>
    [Theory]
    [InlineData("0000-0000-50", 1)]
    [InlineData("0000-0000-49", 0)]
    [InlineData("0000-0001-51", 0)]
    [InlineData("", 0)]
    public void ValidateKeyMinMax_keeps_the_key_within_its_batch(string key, int expected)
    {
        Assert.Equal(expected, KeyUtilities.ValidateKeyMinMax(key, 50, 150));
    }
}
