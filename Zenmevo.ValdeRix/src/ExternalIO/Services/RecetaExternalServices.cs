/*
 * Abstract base for adapters that upload a prescription file together with its ExternalReceta and
 * untyped extra parameters, returning a string. The DBContext is kept for subclasses.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class RecetaExternalServices
    {
        public abstract string UploadPrescriptionFile(byte[] file, ExternalReceta externalReceta, object extraPars);
        protected DBContext webfeelDbContext { get; }

        public RecetaExternalServices(DBContext webfeelDbContext)
        {
            this.webfeelDbContext = webfeelDbContext;
        }
    }
}
