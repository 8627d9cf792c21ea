/*
 * Unit tests of ALROREN.Common that need no server. They cover the launch strings read by Arg,
 * LOArg and SSArg, built as URL-safe Base64 of letter=value items joined by '&'; the Base64,
 * HMAC-SHA1 and MD5 helpers; ContextRuntime's values, text form and equality; QETag on one block
 * and on several; and the JSON serializer and deserializer pair.
 */
using System.Security.Cryptography;
using ALROREN.Common;
using Xunit;

namespace Tests;

public class ArgTests
{
    /// <summary>
    /// Item encodes one value and Encode encodes the whole '&amp;'-joined list, so each value is
    /// encoded once on its own and again inside the full launch string.
    /// </summary>
    static string Encode(string items) => Common.ToUrlSafeBase64String(items);
    static string Item(char letter, string value) => letter + "=" + Common.ToUrlSafeBase64String(value);

    [Fact]
    public void MakeArgStrRoundTripsAndRequiresUrlAndFileName()
    {
        var arg = new Arg { Url = "http://host/a?b=1", FileName = "c:\\签章\\a.pdf", Up = "http://host/up", Params = "p", QNTokenUrl = "http://host/token", QNKey = "k/a.pdf" };
        var read = new Arg();
        read.GetArg(arg.MakeArgStr());
        Assert.Equal((arg.Url, arg.FileName, arg.Up, arg.Params, arg.QNTokenUrl, arg.QNKey), (read.Url, read.FileName, read.Up, read.Params, read.QNTokenUrl, read.QNKey));
        // Each one-item string lacks either F or U, and GetArg is expected to throw
        // ArgumentNullException in both cases, so Arg needs both letters.
        Assert.Throws<ArgumentNullException>(() => new Arg().GetArg(Encode(Item('U', "http://host/"))));
        Assert.Throws<ArgumentNullException>(() => new Arg().GetArg(Encode(Item('F', "a.pdf"))));
    }

    [Fact]
    public void LOArgReadsEachLetterAndRequiresUrlIdData()
    {
        var arg = new LOArg();
        // LOArg is expected to ignore the S item, whereas SSArg below stores S in Up.
        arg.GetArg(Encode(string.Join("&", Item('U', "http://host/up"), Item('I', "7"), Item('D', "data"), Item('P', "p"), Item('S', "ignored"))));
        Assert.Equal(("http://host/up", "7", "data", "p"), (arg.Url, arg.Id, arg.Data, arg.Params));
        Assert.Throws<ArgumentNullException>(() => new LOArg().GetArg(Encode(Item('U', "u") + "&" + Item('I', "7"))));
    }

    [Fact]
    public void SSArgPutsSInUpAndRequiresUrlIdUp()
    {
        var arg = new SSArg();
        arg.GetArg(Encode(string.Join("&", Item('U', "http://host/token"), Item('I', "7"), Item('S', "http://host/up"), Item('P', "p"))));
        Assert.Equal(("http://host/token", "7", "http://host/up", "p"), (arg.Url, arg.Id, arg.Up, arg.Params));
        Assert.Throws<ArgumentNullException>(() => new SSArg().GetArg(Encode(Item('U', "u") + "&" + Item('I', "7"))));
    }
}

public class CommonTests
{
    [Fact]
    public void Base64BothWays()
    {
        // The input is chosen so that its Base64 contains a '+' and a '/', which the URL-safe pair
        // is expected to turn into '-' and '_' and back.
        Assert.Equal("Pz8+Pz8/", Common.ToBase64String("??>???"));
        Assert.Equal("??>???", Common.FromBase64String("Pz8+Pz8/"));
        Assert.Equal("Pz8-Pz8_", Common.ToUrlSafeBase64String("??>???"));
        Assert.Equal("??>???", Common.FromUrlSafeBase64String("Pz8-Pz8_"));
    }

    [Fact]
    public void HMACSHA1MatchesRfc2202()
    {
        // The message comes first and the key second. The result is expected in URL-safe Base64
        // with its '=' padding kept.
        Assert.Equal("7_zfauXrL6LSdBbV8YTfnCWafHk=", Common.HMACSHA1("what do ya want for nothing?", "Jefe"));
    }

    [Fact]
    public void GetMD5HashFromFileGivesUpperHexAndWrapsErrors()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        // The digest is expected as upper-case hex. A missing file is expected to surface as a
        // plain Exception whose message starts with the Chinese prefix.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Common.GetMD5HashFromFile(path));
        Assert.StartsWith("错误信息：", Assert.Throws<Exception>(() => Common.GetMD5HashFromFile(path + ".missing")).Message);
    }

    [Fact]
    public void GetClientInfoStartsWithVersion()
    {
        Assert.StartsWith("Version:201812", Common.GetClientInfo());
    }

    [Fact]
    public void ContextRuntimeKeepsValuesAndComparesById()
    {
        using var context = new ContextRuntime { Id = "id1" };
        context.SetValue("a", "1");
        context["a"] = "2";
        context["b"] = "3";
        Assert.Equal("2", context.GetValue("a"));
        Assert.Null(context["missing"]);
        // ToString is expected to give the id under IdEnd and the values under valEnd. A fresh
        // context with the same id and no values counts as equal, so equality compares Id alone.
        Assert.Equal("{\"IdEnd\":\"id1\",\"valEnd\":{\"a\":\"2\",\"b\":\"3\"}}", context.ToString());
        Assert.Equal(context, new ContextRuntime { Id = "id1" });
        Assert.NotEqual(context, new ContextRuntime());
    }
}

public class QETagTests
{
    [Fact]
    public void CalcETagOfOneBlockAndOfSeveral()
    {
        // GetTempFileName creates an empty file, so this checks the etag of zero bytes, which
        // takes the one-block form.
        var empty = Path.GetTempFileName();
        Assert.Equal("Fto5o-5ea0sNMlW_75VgGJCv2AcJ", QETag.calcETag(empty));

        // 5 MiB makes two blocks, of 4 MiB and 1 MiB. The expected etag is therefore 0x96 followed
        // by the SHA-1 of the two joined block SHA-1s, in URL-safe Base64.
        var data = new byte[5 << 20];
        new Random(1).NextBytes(data);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        var blocks = SHA1.HashData(data.AsSpan(0, 4 << 20)).Concat(SHA1.HashData(data.AsSpan(4 << 20))).ToArray();
        var expected = Convert.ToBase64String([0x96, .. SHA1.HashData(blocks)]).Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, QETag.calcETag(path));
    }
}

public class JsonTests
{
    public class Sample
    {
        public string? FirstName { get; set; }
        public string? Missing { get; set; }
    }

    [Fact]
    public void SerializerCamelCasesAndDropsNullsDeserializerReturnsFalseOnBadText()
    {
        // FirstName is expected to come out camel-cased, and Missing is expected to be left out
        // because it is null. On text that is not JSON, Deserialize returns false and sets the out
        // value to null.
        Assert.Equal("{\"firstName\":\"a\"}", new AnotherJsonSerializer().Serialize(new Sample { FirstName = "a" }));
        Assert.True(new AnotherJsonDeserializer().Deserialize("{\"firstName\":\"b\"}", out Sample read));
        Assert.Equal("b", read.FirstName);
        Assert.False(new AnotherJsonDeserializer().Deserialize("not json", out Sample bad));
        Assert.Null(bad);
    }
}
