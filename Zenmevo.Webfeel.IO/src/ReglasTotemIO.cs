/*
 * Reads and maintains ReglasTotem rule rows with Dapper, on the connection and optional
 * transaction of the IO base class. Every query starts from BASE_SELECT, and most lookups append
 * WHERE_VIGENTES followed by AND filters, where Sede 0 or a NULL column marks a rule that applies
 * to any value. Deletion is logical: Delete sets Hasta to the current time so the rule leaves the
 * current-validity filter, and Restore clears Hasta again. GetById, FindDuplicate and
 * GetAllForBackoffice skip that filter, so they also see ended rules. Insert, Update and
 * HardDelete write rows directly.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.Webfeel.Models;
using Dapper;
using static Zenmevo.Webfeel.Models.Enums;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenmevo.Webfeel.IO
{
    public class ReglasTotemIO : IO
    {
        /// <summary>
        /// This is the column list shared by every read. Callers append WHERE and ORDER BY text
        /// directly after FROM ReglasTotem, so the string must end at the table name.
        /// </summary>
        private const string BASE_SELECT = @"
            SELECT [Id]
                  ,[Sede]
                  ,[Departamento]
                  ,[Fila]
                  ,[Tipo]
                  ,[RecepcionDescrip]
                  ,[Descripcion]
                  ,[Desde]
                  ,[Hasta]
                  ,[Cobertura]
                  ,[Plan]
                  ,[Especialidad]
                  ,[Edad]
                  ,[DiaSemana]
                  ,[Clasificacion]
                  ,[Profesional]
                  ,[Agenda]
                  ,[Valor]
                  ,[UpdatedBy]
                  ,[UpdatedAt]
            FROM ReglasTotem";

        /// <summary>
        /// A rule is current while Hasta is unset or not yet past. The condition opens the WHERE
        /// clause, so every later filter is appended with AND.
        /// </summary>
        private const string WHERE_VIGENTES = @" WHERE (Hasta >= GETDATE() OR Hasta IS NULL)";

        public ReglasTotemIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// Obtiene las reglas totem para una sede y departamento específicos
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasTotem(int sede, int departamento, EReglaTipo? tipo)
        {
            var sql = BASE_SELECT + WHERE_VIGENTES;

            var parameters = new DynamicParameters();

            // Sede and departamento must match exactly here, so rules stored with 0 as generic are
            // not included, unlike in GetReglasTotemsConGenericos.
            sql += " AND Sede = @sede";
            parameters.Add("sede", sede);

            sql += " AND Departamento = @departamento";
            parameters.Add("departamento", departamento);

            // The tipo filter is added only when a value is given; without it, rules of every type
            // for that sede and department come back.
            if (tipo.HasValue)
            {
                sql += " AND Tipo = @tipo";
            }

            return DapperIO.Query<ReglasTotem>(_connection, sql, new { sede, departamento, tipo }, _transaction);
        }

        /// <summary>
        /// Obtiene reglas totem incluyendo las genéricas (donde sede o departamento sean 0)
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasTotemsConGenericos(int? sede, int? departamento, EReglaTipo? tipo)
        {
            // Each column matches either the requested value or 0, so a rule stored with Sede 0
            // applies to every sede. When sede or departamento is null, the equality never holds
            // and only the generic rows with 0 match.
            var sql = BASE_SELECT + WHERE_VIGENTES;

            var parameters = new DynamicParameters();

            // Obtiene lo exacto y lo genérico (0)
            sql += " AND (Sede = @sede OR Sede = 0)";
            parameters.Add("sede", sede);

            sql += " AND (Departamento = @departamento OR Departamento = 0)";
            parameters.Add("departamento", departamento);

            if (tipo.HasValue)
            {
                sql += " AND Tipo = @tipo";
            }

            return DapperIO.Query<ReglasTotem>(_connection, sql, new { sede, departamento, tipo }, _transaction);
        }

        /// <summary>
        /// Obtiene todas las reglas totem (vigentes)
        /// </summary>
        public IEnumerable<ReglasTotem> GetAllReglasTotem()
        {
            // The only filter is current validity, so ended and soft-deleted rules are left out.
            var sql = BASE_SELECT + WHERE_VIGENTES;

            return DapperIO.Query<ReglasTotem>(_connection, sql, null, _transaction);
        }

        /// <summary>
        /// Obtiene reglas por sede y tipo, incluyendo las genéricas (sede=0)
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasPorSedeTipo(int sede, EReglaTipo tipo)
        {
            var sql = BASE_SELECT + WHERE_VIGENTES;

            // Department is not filtered, so rules of every department come back, both for this
            // sede and for the generic sede 0.
            sql += " AND (Sede = @sede OR Sede = 0)";
            sql += " AND Tipo = @tipo";

            return DapperIO.Query<ReglasTotem>(_connection, sql, new { sede, tipo }, _transaction);
        }

        /// <summary>
        /// Obtiene reglas por sede, tipo y departamento específico, incluyendo genéricas
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasPorSedeTipoDepartamento(int sede, EReglaTipo tipo, int departamento)
        {
            var sql = BASE_SELECT + WHERE_VIGENTES;

            sql += " AND (Sede = @sede OR Sede = 0)";
            sql += " AND Tipo = @tipo";
            // Unlike sede, the department must match exactly, so a rule stored with Departamento 0
            // is not returned.
            sql += " AND Departamento = @departamento";

            return DapperIO.Query<ReglasTotem>(_connection, sql, new { sede, tipo, departamento }, _transaction);
        }

        /// <summary>
        /// Obtiene reglas de tolerancia (tipo 91 y 92) para una sede específica
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasTolerancia(
            int? sede = null,
            int? cobertura = null,
            int? plan = null,
            int? especialidad = null,
            string clasificacion = null,
            int? agenda = null)
        {
            var sql = BASE_SELECT + WHERE_VIGENTES;

            // Filtro por tipo de tolerancia
            sql += " AND Tipo IN (@reglaToleranciaAnterior, @reglaToleranciaPosterior)";

            var parameters = new DynamicParameters();
            // The two tolerance types fill the IN list and always apply, whatever optional filters
            // follow.
            parameters.Add("reglaToleranciaAnterior", EReglaTipo.ToleranciaAnterior);
            parameters.Add("reglaToleranciaPosterior", EReglaTipo.ToleranciaPosterior);

            // Each optional filter narrows the result only when given. A matching rule either
            // names the value or leaves the column generic (0 for Sede, NULL elsewhere), and an
            // omitted filter leaves that column unrestricted.
            if (sede.HasValue)
            {
                sql += " AND (Sede = @sede OR Sede = 0)";
                parameters.Add("sede", sede);
            }

            if (cobertura.HasValue)
            {
                sql += " AND (Cobertura = @cobertura OR Cobertura IS NULL)";
                parameters.Add("cobertura", cobertura);
            }

            if (plan.HasValue)
            {
                sql += " AND ([Plan] = @plan OR [Plan] IS NULL)";
                parameters.Add("plan", plan);
            }

            if (especialidad.HasValue)
            {
                sql += " AND (Especialidad = @especialidad OR Especialidad IS NULL)";
                parameters.Add("especialidad", especialidad);
            }

            // An empty clasificacion is treated like null, so no classification filter is added.
            if (!string.IsNullOrEmpty(clasificacion))
            {
                sql += " AND (Clasificacion = @clasificacion OR Clasificacion IS NULL)";
                parameters.Add("clasificacion", clasificacion);
            }

            if (agenda != null)
            {
                sql += " AND (Agenda = @agenda OR Agenda IS NULL)";
                parameters.Add("agenda", agenda);
            }

            // Ordenar por especificidad: primero los más específicos (donde no hay NULLs)
            sql += @" ORDER BY 
                        CASE WHEN Sede = 0 THEN 0 ELSE 1 END DESC,
                        CASE WHEN Cobertura IS NULL THEN 0 ELSE 1 END DESC,
                        CASE WHEN [Plan] IS NULL THEN 0 ELSE 1 END DESC,
                        CASE WHEN Especialidad IS NULL THEN 0 ELSE 1 END DESC,
                        CASE WHEN Clasificacion IS NULL THEN 0 ELSE 1 END DESC,
                        CASE WHEN Agenda IS NULL THEN 0 ELSE 1 END DESC,
                        Tipo ASC";

            // The ORDER BY sorts each column's CASE flag descending, so specific rows come first
            // and earlier columns weigh more. A rule with Sede 5 and Cobertura NULL sorts before
            // one with Sede 0 and Cobertura 3, because Sede is compared first. Ties fall back to
            // Tipo ascending.
            return DapperIO.Query<ReglasTotem>(_connection, sql, parameters, _transaction);
        }

        /// <summary>
        /// Obtiene reglas de tolerancia genéricas (todos los parámetros en 0 o NULL)
        /// </summary>
        public IEnumerable<ReglasTotem> GetReglasToleranciaDefecto()
        {
            var parameters = new DynamicParameters();
            parameters.Add("reglaToleranciaAnterior", EReglaTipo.ToleranciaAnterior);
            parameters.Add("reglaToleranciaPosterior", EReglaTipo.ToleranciaPosterior);

            // The current-validity condition is repeated inline here. Cobertura, Plan and
            // Especialidad accept 0 or NULL, and Clasificacion accepts NULL or an empty string as
            // the generic marker, while Sede and Departamento must be 0 and Agenda must be NULL.
            var sql = BASE_SELECT + @" WHERE (Hasta >= GETDATE() OR Hasta IS NULL)
                AND Tipo IN (@reglaToleranciaAnterior, @reglaToleranciaPosterior)
                AND Sede = 0
                AND Departamento = 0
                AND (Cobertura IS NULL OR Cobertura = 0)
                AND ([Plan] IS NULL OR [Plan] = 0)
                AND (Especialidad IS NULL OR Especialidad = 0)
                AND (Clasificacion IS NULL OR Clasificacion = '')
                AND Agenda IS NULL
                ORDER BY Tipo ASC";

            return DapperIO.Query<ReglasTotem>(_connection, sql, parameters, _transaction);
        }
        /// <summary>
        /// Obtiene una regla por id.
        /// </summary>
        public ReglasTotem GetById(int id)
        {
            var sql = BASE_SELECT + " WHERE Id = @id";

            // Current validity is not checked, so soft-deleted rules are returned too; the result
            // is null when no row has the id.
            return _connection.QuerySingleOrDefault<ReglasTotem>(sql, new { id }, _transaction);
        }

        /// <summary>
        /// Busca una regla duplicada comparando todos los campos principales.
        /// </summary>
        public ReglasTotem FindDuplicate(ReglasTotem regla)
        {
            // Each nullable column is compared null-safely, because NULL = NULL is not true in
            // SQL; a stored Cobertura NULL matches a regla whose Cobertura is null. Desde, Hasta
            // and both descriptions are ignored, and so is current validity, so an ended rule with
            // the same fields counts as a duplicate. Id != @Id keeps the rule being checked from
            // matching itself.
            var sql = BASE_SELECT + @"
                WHERE Tipo = @Tipo
                AND Sede = @Sede
                AND Departamento = @Departamento
                AND Fila = @Fila
                AND (Cobertura = @Cobertura OR (Cobertura IS NULL AND @Cobertura IS NULL))
                AND ([Plan] = @Plan OR ([Plan] IS NULL AND @Plan IS NULL))
                AND (Especialidad = @Especialidad OR (Especialidad IS NULL AND @Especialidad IS NULL))
                AND (Edad = @Edad OR (Edad IS NULL AND @Edad IS NULL))
                AND (DiaSemana = @DiaSemana OR (DiaSemana IS NULL AND @DiaSemana IS NULL))
                AND (Clasificacion = @Clasificacion OR (Clasificacion IS NULL AND @Clasificacion IS NULL))
                AND (Profesional = @Profesional OR (Profesional IS NULL AND @Profesional IS NULL))
                AND (Agenda = @Agenda OR (Agenda IS NULL AND @Agenda IS NULL))
                AND (Valor = @Valor OR (Valor IS NULL AND @Valor IS NULL))
                AND Id != @Id";

            // The properties of regla supply every parameter by name; the first match or null is
            // returned.
            return _connection.QueryFirstOrDefault<ReglasTotem>(sql, regla, _transaction);
        }
        /// <summary>
        /// Restaura una regla que fue borrada lógicamente
        /// </summary>
        public void Restore(int id, string updatedBy, string descripcion = null, string recepcionDescrip = null)
        {
            // Clearing Hasta brings the rule back under the current-validity filter, and Desde
            // restarts at the current time. ISNULL keeps the stored descriptions when the
            // corresponding argument is null.
            DapperIO.Execute(_connection,
                @"
                UPDATE ReglasTotem SET
                    Hasta = NULL,
                    Desde = GETDATE(),
                    UpdatedAt = GETDATE(),
                    UpdatedBy = @updatedBy,
                    Descripcion = ISNULL(@descripcion, Descripcion),
                    RecepcionDescrip = ISNULL(@recepcionDescrip, RecepcionDescrip)
                WHERE Id = @id",
                new { id, updatedBy, descripcion, recepcionDescrip },
                _transaction);
        }
        /// <summary>
        /// Obtiene todas las reglas para el backoffice.
        /// </summary>
        public IEnumerable<ReglasTotem> GetAllForBackoffice(IEnumerable<EReglaTipo> tiposPermitidos = null)
        {

            var sql = BASE_SELECT;

            // A null or empty tiposPermitidos means no type restriction. Dapper expands the tipos
            // list into one parameter per element for IN @tipos.
            if (tiposPermitidos != null && tiposPermitidos.Any())
            {
                sql += " WHERE Tipo IN @tipos";
                // Both branches use the same ordering: by type, then sede, with the newest Id
                // first within each.
                sql += " ORDER BY Tipo, Sede, Id DESC";
                return DapperIO.Query<ReglasTotem>(_connection, sql, new { tipos = tiposPermitidos }, _transaction);
            }

            sql += " ORDER BY Tipo, Sede, Id DESC";
            return DapperIO.Query<ReglasTotem>(_connection, sql, null, _transaction);
        }
        /// <summary>
        /// Inserta una nueva regla
        /// </summary>
        public int Insert(ReglasTotem regla)
        {
            // Id is left to the database. SCOPE_IDENTITY in the same batch returns the identity
            // generated by this INSERT, and UpdatedAt comes from the server clock rather than from
            // regla.
            return DapperIO.QuerySingle<int>(_connection,
                @"
                INSERT INTO ReglasTotem (Sede, Departamento, Fila, Tipo, RecepcionDescrip, Descripcion,
                    Desde, Hasta, Cobertura, [Plan], Especialidad, Edad, DiaSemana, Clasificacion,
                    Agenda, Valor, Profesional, UpdatedBy, UpdatedAt)
                VALUES (@Sede, @Departamento, @Fila, @Tipo, @RecepcionDescrip, @Descripcion,
                    @Desde, @Hasta, @Cobertura, @Plan, @Especialidad, @Edad, @DiaSemana, @Clasificacion,
                    @Agenda, @Valor, @Profesional, @UpdatedBy, GETDATE());
                SELECT CAST(SCOPE_IDENTITY() as int)",
                regla, _transaction);
        }
        /// <summary>
        /// Actualiza una regla existente
        /// </summary>
        public void Update(ReglasTotem regla)
        {
            // Every column is overwritten from regla, including Desde and Hasta, so the full rule
            // must be passed. Id only selects the row.
            DapperIO.Execute(_connection,
                @"
                UPDATE ReglasTotem SET
                    Sede = @Sede,
                    Departamento = @Departamento,
                    Fila = @Fila,
                    Tipo = @Tipo,
                    RecepcionDescrip = @RecepcionDescrip,
                    Descripcion = @Descripcion,
                    Desde = @Desde,
                    Hasta = @Hasta,
                    Cobertura = @Cobertura,
                    [Plan] = @Plan,
                    Especialidad = @Especialidad,
                    Edad = @Edad,
                    DiaSemana = @DiaSemana,
                    Clasificacion = @Clasificacion,
                    Agenda = @Agenda,
                    Valor = @Valor,
                    Profesional = @Profesional,
                    UpdatedBy = @UpdatedBy,
                    UpdatedAt = GETDATE()
                WHERE Id = @Id",
                regla, _transaction);
        }

        /// <summary>
        /// Elimina una regla (borrado lógico)
        /// </summary>
        public void Delete(int id, string updatedBy = null)
        {
            // Hasta becomes the current time, so once that moment passes the rule fails Hasta >=
            // GETDATE() and drops out of the current-validity queries. The row stays in the table,
            // which is what lets Restore bring it back.
            DapperIO.Execute(_connection,
                @"UPDATE ReglasTotem SET Hasta = GETDATE(), UpdatedAt = GETDATE(), UpdatedBy = @updatedBy WHERE Id = @id",
                new { id, updatedBy }, _transaction);
        }

        /// <summary>
        /// Elimina una regla permanentemente
        /// </summary>
        public void HardDelete(int id)
        {
            // The row itself is removed, so unlike after Delete, Restore cannot bring it back.
            DapperIO.Execute(_connection, @"DELETE FROM ReglasTotem WHERE Id = @id", new { id }, _transaction);
        }
    }
}
