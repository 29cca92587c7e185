/*
 * Accepts a server certificate only when the validation problem code passed in is zero.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace taltarex
{
    public class CustomCertificatePolicy : ICertificatePolicy
    {
		  public bool CheckValidationResult(ServicePoint sp, X509Certificate cert,  
			 WebRequest req, int problem) {
			return problem == 0;
		  }
    }
}
