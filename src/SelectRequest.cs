using System.Security.Principal;

namespace Ellano.Platform.Data
{
    public class SelectRequest
    {
        /// <summary>
        /// The caller's identity; its Name becomes the signature's contact.
        /// </summary>
        public IIdentity Identity { get; set; }
    }
}
