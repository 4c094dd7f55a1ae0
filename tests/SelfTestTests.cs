/*
 * Checks SelfTest.Verify on key:message:signature strings, expecting 0 for a valid signature, 1
 * for a wrong message and 2 for a missing field or one that is not base64.
 */
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void VerifyAnswersValidInvalidAndMalformed()
    {
        // RFC 8032, section 7.1, test 1: the empty message.
        string key = "11qYAYKxCrfVS/7TyWQHOg7hcvPapiMlrwIaaPcHURo=";
        string signature = "5VZDAMNgrHKQhuLMgG6CioSHfx645dl02HPgZSJJAVVfuIIVkKM7rMYeOXAc+bRr0lv18FlbviRlUUFDjnoQCw==";
        Assert.Equal(0, SelfTest.Verify(key + "::" + signature));
        Assert.Equal(1, SelfTest.Verify(key + ":AA==:" + signature));
        Assert.Equal(2, SelfTest.Verify(key + ":" + signature));
        Assert.Equal(2, SelfTest.Verify(key + ":!!:" + signature));
    }
}
