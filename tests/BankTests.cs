using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;
using Xunit;

// The bank jobs through Module1's entry points, against the bank gateway and SQL Server stand-ins.
public unsafe class BankTests
{
  static readonly int bankPort = Erp.FreePort(), sqlPort = Erp.FreePort();
  static readonly string bank = "http://127.0.0.1:" + bankPort, db = Path.GetTempFileName(), truststore = Path.GetTempFileName();
  static readonly string sql = "Server=127.0.0.1," + sqlPort + ";User Id=sa;Password=x;Encrypt=false";

  static BankTests()
  {
    new BankGateway(bankPort);
    new SqlServer(sqlPort, db);
    File.WriteAllBytes(truststore, new CertificateRequest("CN=test", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pkcs12, "pw"));
  }

  /// <summary>
  /// Takes the truststore and connection string as arguments, so tests can pass an unreadable
  /// truststore or an unreachable server. The period and IBAN stay fixed.
  /// </summary>
  static int Statement(string truststore, string sql) => Module1.accountStatement(Erp.Str(bank), Erp.Str(truststore), Erp.Str("pw"), Erp.Str(sql), Erp.Str("2026-12-01"), Erp.Str("2026-12-10"), Erp.Str("EE382200221020145685"));

  /// <summary>
  /// A null connection means the shared sql string.
  /// </summary>
  static int Drain(string connection = null) => Module1.readResponse2sql(Erp.Str(bank), Erp.Str(truststore), Erp.Str("pw"), Erp.Str(connection ?? sql));

  static void Rename(string from, string to)
  {
    using SqliteConnection connection = new SqliteConnection("Data Source=" + db);
    connection.Open();
    new SqliteCommand("ALTER TABLE " + from + " RENAME TO " + to, connection).ExecuteNonQuery();
  }

  /// <summary>
  /// Gives the newest row by rowid. iban is read as null when the column is NULL.
  /// </summary>
  static (long Liik, string Iban, string Tekstisisu) LastRow()
  {
    using SqliteConnection connection = new SqliteConnection("Data Source=" + db);
    connection.Open();
    SqliteCommand command = new SqliteCommand("SELECT Liik, iban, Tekstisisu FROM InfoSisse ORDER BY rowid DESC LIMIT 1", connection);
    using SqliteDataReader row = command.ExecuteReader();
    row.Read();
    return (row.GetInt64(0), row.IsDBNull(1) ? null : row.GetString(1), row.GetString(2));
  }

  [Fact]
  public void AccountStatementStoresTheStatement()
  {
    // The gateway's camt.053 copies the IBAN and FrDt from the request, so these checks show that
    // the stored text is the reply to this request.
    Assert.Equal(1, Statement(truststore, sql));
    (long liik, string iban, string text) = LastRow();
    Assert.Equal((1, "EE382200221020145685"), (liik, iban));
    Assert.Contains("camt.053", text);
    Assert.Contains("<IBAN>EE382200221020145685</IBAN>", text);
    Assert.Contains("<FrDtTm>2026-12-01", text);
  }

  [Fact]
  public void PaymentStoresItsStatusReport()
  {
    // The gateway copies the request's MsgId into OrgnlMsgId, so PAY-1 ties the stored pain.002 to
    // this payment.
    Assert.Equal(1, Module1.payment(Erp.Str(bank), Erp.Str(truststore), Erp.Str("pw"), Erp.Str(sql), Erp.Str("<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.03\"><CstmrCdtTrfInitn><GrpHdr><MsgId>PAY-1</MsgId></GrpHdr></CstmrCdtTrfInitn></Document>"), Erp.Str("EE382200221020145685")));
    (long liik, string iban, string text) = LastRow();
    Assert.Equal((2, "EE382200221020145685"), (liik, iban));
    Assert.Contains("<OrgnlMsgId>PAY-1</OrgnlMsgId>", text);
  }

  [Fact]
  public void ReadResponse2sqlStoresUnrecordedRepliesAsLiik3()
  {
    // Empties replies that other tests left queued, so the count below is exactly the two posted
    // here. Posting straight to the gateway means no job recorded these requests, and the replies
    // are stored with Liik 3 and no IBAN. The queue hands out the oldest reply first, so M1 is the
    // last row. Once the queue is empty, a further Drain gives -2.
    Drain();
    using HttpClient client = new HttpClient();
    for (int i = 0; i < 2; i++)
      client.PostAsync(bank + "/payment", new StringContent("<Document><GrpHdr><MsgId>M" + i + "</MsgId></GrpHdr></Document>")).Result.EnsureSuccessStatusCode();
    Assert.Equal(2, Drain());
    (long liik, string iban, string text) = LastRow();
    Assert.Equal((3, null), (liik, iban));
    Assert.Contains("<OrgnlMsgId>M1</OrgnlMsgId>", text);
    Assert.Equal(-2, Drain());
  }

  [Fact]
  public void FailedInsertAndUpdateReleaseTheirConnection()
  {
    Drain();
    // With a pool of one connection and a one-second timeout, any failed call that kept its pooled
    // connection would make the next call time out.
    string one = sql + ";Max Pool Size=1;Connect Timeout=1";
    Rename("InfoSisse", "T");
    Assert.Equal(-5, Statement(truststore, one));
    Assert.Equal(-5, Drain(one));
    Rename("T", "InfoSisse");
    // The count of 1 shows that exactly one reply was still queued after both failed runs.
    Assert.Equal(1, Drain(one));
  }

  [Fact]
  public void UnreadableTruststoreGivesMinusOneUnreachableSqlMinusFive()
  {
    // The db file is SQLite, not PKCS#12, so loading it as the truststore gives -1.
    Assert.Equal(-1, Statement(db, sql));
    // A fresh port has no listener, and Connect Timeout=1 keeps the -5 quick.
    Assert.Equal(-5, Statement(truststore, "Server=127.0.0.1," + Erp.FreePort() + ";User Id=sa;Password=x;Encrypt=false;Connect Timeout=1"));
  }
}
