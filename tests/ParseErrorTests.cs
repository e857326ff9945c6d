/*
 * Checks the mapping of SOAP body fragments to return codes in Module1.parseerror, and the -1 path
 * of a failed connection. The assembly attribute turns off parallel test runs, so BankTests'
 * shared queue and database are used by one test at a time. Erp converts strings as the ERP
 * program does and picks free ports.
 */
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ParseErrorTests
{
  // Each rule of parseerror, from the body of a SOAP answer.
  [Theory]
  [InlineData("<faultcode>ns0:70</faultcode>", 11)]
  [InlineData("<faultcode>ns0:64</faultcode>", -64)]
  [InlineData("<faultcode>ns0:59</faultcode>", -59)]
  [InlineData("<faultcode>ns0:60</faultcode>", -60)]
  [InlineData("<faultcode>ns0:61</faultcode>", -61)]
  [InlineData("<faultcode>ns0:62</faultcode>", -62)]
  [InlineData("<faultcode>ns0:63</faultcode>", -63)]
  [InlineData("<faultcode>ns0:65</faultcode>", -65)]
  [InlineData("<faultcode>ns0:66</faultcode>", -66)]
  [InlineData("<faultcode>ns0:67</faultcode>", -67)]
  [InlineData("<faultcode>ns0:68</faultcode>", -68)]
  [InlineData("<faultcode>ns0:71</faultcode>", -71)]
  [InlineData("<faultcode>ns0:80</faultcode>", -80)]
  [InlineData("<faultcode>ns0:90</faultcode>", -90)]
  [InlineData("<faultcode>ns0:91</faultcode>", -91)]
  [InlineData("<faultcode>wsse:InvalidSecurity</faultcode>", -5)]
  [InlineData("<faultcode>wsse:FailedAuthentication</faultcode>", -6)]
  [InlineData("<faultcode>ns0:99</faultcode><faultstring>x</faultstring>", -4)]
  [InlineData("<faultcode>x</faultcode><faultstring>Unknown error has occurred. Document already received.</faultstring>", -64)]
  [InlineData("<faultcode>ns0:70</faultcode><faultcode>ns0:59</faultcode><code>101</code>", -101)]
  [InlineData("<code>102</code><info>why</info>", -102)]
  [InlineData("<code>105</code>", -105)]
  [InlineData("<code>110</code>", -110)]
  [InlineData("<code>999</code>", -7)]
  [InlineData("<code>101</code><code>102</code>", 0)]
  [InlineData("<CompanyActive>YES</CompanyActive>", 0)]
  public void FaultAndCodeRules(string body, int expected)
  {
    XmlDocument answer = new XmlDocument();
    answer.LoadXml("<Body>" + body + "</Body>");
    // The fragments are wrapped in Body so that several sibling elements have one root. The table
    // shows the rules. ns0:NN gives -NN, except ns0:70, which gives 11. An unlisted ns0:99 gives
    // -4. A code unknown to the rules, such as 999, gives -7. A code element wins over faultcodes.
    // Two code elements give 0.
    Assert.Equal(expected, Module1.parseerror(answer, "test"));
  }

  [Fact]
  public unsafe void NoAnswerGivesMinusOneAndLogsTheReason()
  {
    string log = Path.GetTempFileName();
    // Nothing answers on loopback port 9, so the request fails, the result is -1 and the log
    // records the web error.
    Assert.Equal(-1, Module1.CompanyStatusRequestOmniva(Erp.Str("http://127.0.0.1:9/"), Erp.Str("x"), Erp.Str(log), Erp.Str("123")));
    Assert.Contains("Web error", File.ReadAllText(log));
  }
}

// What the tests share: C strings as the ERP program passes them, and a free port on this machine.
public static unsafe class Erp
{
  /// <summary>
  /// An ANSI, zero-ended copy in unmanaged memory, the form Program.cs passes from its arguments.
  /// </summary>
  public static sbyte* Str(string s) => (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(s);

  public static int FreePort()
  {
    System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
    listener.Start();
    int port = ((System.Net.IPEndPoint) listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }
}
