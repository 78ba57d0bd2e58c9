// TEMPORARY skeleton (issue 5): replace with real types, then delete this file.
using System; using System.Collections.Generic; using System.Threading;
namespace DorroLix {
interface IDeviceSigner { string PublicKey { get; } string Sign(string message); }
sealed class HelloSigner : IDisposable { public static HelloSigner Open(TokenBinding b) => throw new NotImplementedException(); public string Sign(string m) => throw new NotImplementedException(); public void Dispose() {} }
interface IClientBilling : IDisposable { Dictionary<string, object> Status(CancellationToken c); Dictionary<string, object> Invoice(string requestJson, CancellationToken c); byte[] Pdf(string invoiceId, CancellationToken c); }
sealed class BillingPlan { public string Code, Name; public long Amount, Addon; public int Discount;
 public long Total(int c, int s) => throw new NotImplementedException(); public static string Money(long k) => throw new NotImplementedException();
 public static IEnumerable<BillingPlan> Catalogue(Dictionary<string, object> s) => throw new NotImplementedException(); public static string StatusText(Dictionary<string, object> s) => throw new NotImplementedException(); }
}
