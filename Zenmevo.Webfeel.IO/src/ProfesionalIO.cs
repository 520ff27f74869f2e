using Dapper;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>
    /// Representa una clase que permite obtener datos de la entidad <see cref="Profesional"/> sobre una base de datos Sql Server.
    /// </summary>
    public class ProfesionalIO : PersonRoleIO<Profesional>
    {
        #region Constructors

        /// <summary>
        /// Inicializa una instancia de <see cref="ProfesionalIO"/> utilizando una conexión y transacción vía parámetro.
        /// </summary>
        /// <param name="connection"><see cref="IDbConnection"/> que define la conexión a la base de datos a utilizar.</param>
        /// <param name="transaction">Transacción perteneciente a la conexión.</param>
        public ProfesionalIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        #endregion

        #region Methods

        /// <summary>
        /// Retorna una coleccion de personas que tiene cargado el dato de <see cref="Profesional"/> de acuerdo a los criterios informados.
        /// </summary>
        /// <param name="ExternalID"><see cref="string"/> que indica el External ID para realizar la busqueda.</param>
        /// <param name="EmpresaID"><see cref="string"/> que indica la empresa para realizar la busqueda.</param>
        /// <param name="ApellidoNombre"><see cref="string"/> que indica el Nombre y/o Apellido por el cual se realiza la busqueda.</param>
        /// <returns><see cref="IEnumerable{T}"/>Coleccion de personas que coinciden con los criterios de busqueda informados</returns>
        public IEnumerable<Profesional> SearchByExternalID(string ExternalID, string EmpresaID, string ApellidoNombre = null)
        {
            // Fixes the role to Profesional, so only people holding that role are searched.
            return SearchByExternalID(Roles.Profesional, ExternalID, EmpresaID, ApellidoNombre);
        }
        /// <summary>
        /// Actualiza el profesional.
        /// </summary>
        /// <param name="profesional"><see cref="Profesional"/>Profesional a actualizar.</param>
        public async Task Update(Profesional profesional)
        {
            // Rejects null before building the command, since every SQL parameter is read from
            // this object.
            if (profesional == null) throw new ArgumentNullException(nameof(profesional));

            // Writes only ConsolidatedXML, Order, dateFrom and dateTo on the EntityRole row; all
            // other columns keep their values.
            var SqlUpdateProfesional = @"
UPDATE
	EntityRole
SET
	ConsolidatedXML = @ConsolidatedXML, 
	[Order] = @Order, 
	dateFrom = @dateFrom, 
	dateTo = @dateTo
WHERE
	EntRoleID = @EntRoleID
";
            // Dapper takes each parameter value from the property of the same name on the
            // profesional object. If no EntRoleID matches, no row changes and no error is raised.
            await _connection.ExecuteAsync(SqlUpdateProfesional, profesional, _transaction).ConfigureAwait(false);
        }
        #endregion
    }
}
