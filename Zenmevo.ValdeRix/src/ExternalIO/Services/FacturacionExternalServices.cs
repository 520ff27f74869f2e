/*
 * Defines the contract billing adapters implement. There are four abstract async hooks for payment
 * validation, creation, cancellation and settlement, plus GetSedes. Many virtual operations carry
 * default results, so each adapter overrides only what it supports.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class FacturacionExternalServices
    {
        /// <summary>
        /// May be null, because the constructor's parameter defaults to null. Subclasses that query
        /// it must pass a context.
        /// </summary>
        protected readonly DBContext WebfeelDbContext;

        // Métodos abstractos — cada ERP debe implementar estos
        public abstract Task<Resultado> ValidarPagoAsync(ExternalParameters parameters);
        public abstract Task<Resultado> OnPagoCreadoAsync(ExternalParameters parameters);
        public abstract Task<Resultado> OnPagoAnuladoAsync(ExternalParameters parameters);
        public abstract Task<Resultado> OnLiquidadoAsync(ExternalParameters parameters);

        public abstract IEnumerable<ExternalSede> GetSedes(ExternalParameters parameters);

        protected FacturacionExternalServices(DBContext webfeelDbContext = null)
        {
            WebfeelDbContext = webfeelDbContext;
        }

        /// <summary>
        /// Most virtual Resultado methods from here on return a completed task holding
        /// default(Resultado). An adapter that does not override them reports no result rather than
        /// an error, and callers must handle that value.
        /// </summary>
        public virtual Task<Resultado> EnriquecerPacientesAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        /// <summary>
        /// Defaults to Inmediato for adapters that do not override it.
        /// </summary>
        public virtual ModoIntegracionPago GetModoIntegracionPago()
        {
            return ModoIntegracionPago.Inmediato;
        }

        public virtual Task<Resultado> GetPrestadoresAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> FilterByPrestadorAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> ValidarLiquidacionItemsAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> ResolverSedesAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> AplicarAutorizarFixupAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> GetLoteAccionesAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> EjecutarLoteAccionAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        /// <summary>
        /// Unlike most defaults, this returns an explicit failure: success false with a message
        /// naming the method, so callers see why nothing was imported.
        /// </summary>
        public virtual Task<Resultado> ImportarCandidatosAsync(ExternalParameters parameters)
        {
            return Task.FromResult(new Resultado
            {
                success = false,
                mensaje = "El adapter no implementa ImportarCandidatosAsync."
            });
        }

        public virtual Task<Resultado> GenerarOrdenVentaAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> ConsultarOrdenVentaAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        public virtual Task<Resultado> ResolveSedeAsync(ExternalParameters parameters)
        {
            return Task.FromResult(default(Resultado));
        }

        /// <summary>
        /// Returns null unless an adapter overrides it.
        /// </summary>
        public virtual string GetCnpjEmpresaOrdenVenta()
        {
            return null;
        }

        /// <summary>
        /// Uses the same explicit-failure default as ImportarCandidatosAsync.
        /// </summary>
        public virtual Task<Resultado> GetReporteAsync(ExternalParameters parameters)
        {
            return Task.FromResult(new Resultado
            {
                success = false,
                mensaje = "El adapter no implementa GetReporteAsync."
            });
        }
    }
}
