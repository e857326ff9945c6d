// The ERP program's part: turns the words after the entry's name into zero-ended C strings,
// calls that sbyte* entry point of Module1 and prints the number it returns.
unsafe
{
  sbyte*[] a = new sbyte*[args.Length];
  for (int i = 1; i < args.Length; i++)
    a[i] = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(args[i]);
  System.Console.WriteLine(args[0] switch
  {
    "CompanyStatusRequestOmniva" => Module1.CompanyStatusRequestOmniva(a[1], a[2], a[3], a[4]),
    "GetInvoiceOmniva" => Module1.GetInvoiceOmniva(a[1], a[2], a[3], a[4], int.Parse(args[5])),
    "SendInvoiceOmniva" => Module1.SendInvoiceOmniva(a[1], a[2], a[3], a[4]),
    "GetBauwise" => Module1.GetBauwise(a[1], a[2], a[3], a[4], a[5]),
    "accountStatement" => Module1.accountStatement(a[1], a[2], a[3], a[4], a[5], a[6], a[7]),
    "payment" => Module1.payment(a[1], a[2], a[3], a[4], a[5], a[6]),
    "readResponse2sql" => Module1.readResponse2sql(a[1], a[2], a[3], a[4]),
    _ => throw new System.ArgumentException("unknown entry " + args[0])
  });
}
