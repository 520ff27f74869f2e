/*
 * Reads the flat rows that tie one user to each company, and through the company to its sites and
 * professionals, the professionals' specialities and those specialities' services. Two public
 * overloads differ only in which user key they match. Both hand a fixed WHERE clause and an
 * anonymous parameter object to one private method that holds the shared SELECT, and Dapper maps
 * its rows onto UserBindingsDTO.
 */
using Zenmevo.Webfeel.IO;
using NoPos.IO.DTOs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NoPos.IO.Calvitec
{
	public class UserBindingsIO : Zenmevo.Webfeel.IO.IO
	{
		public UserBindingsIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null) : base(connection, transaction)
		{
		}

		public async Task<IEnumerable<UserBindingsDTO>> GetUserBindingsAsync(string userID)
		{
			string whereClause = "where usr.EntityID = @userID";
			object parametros = new
			{
				userID,
			};

			return await HaceGetUserBindingsAsync(whereClause, parametros).ConfigureAwait(false);
		}

		/// <summary>
		/// Matches on the user's EntRoleID instead, so an int key cannot stand in for the string
		/// key of the other overload.
		/// </summary>
		public async Task<IEnumerable<UserBindingsDTO>> GetUserBindingsAsync(int userID)
		{
			string whereClause = "where usr.EntRoleID = @userID";
			object parametros = new
			{
				userID,
			};

			return await HaceGetUserBindingsAsync(whereClause, parametros).ConfigureAwait(false);
		}


		/// <summary>
		/// The clause is spliced into the SQL as text, while the user value travels as a Dapper
		/// parameter. The inner joins drop a user with no company relation, which gives an empty
		/// result. The left joins fill missing site, professional, speciality or service columns
		/// with null. Rows multiply: one company with two sites and three professionals, none with
		/// specialities, yields 2 × 3 = 6 rows.
		/// </summary>
		private async Task<IEnumerable<UserBindingsDTO>> HaceGetUserBindingsAsync(string clausulaWhere, object parametros)
		{
			// ISDATE guards each dob cast, so a dob that is not a date yields a fixed fallback
			// datetime instead of failing the whole query.
			string sql = $@"
--declare @userID varchar(100) = 'fe16949b-c2e6-4460-aebb-71c3fd59c9d1'

SELECT 
Person.[SurNames]			UsrSurNames
,Person.[Names]				UsrNames
,case when ISDATE(Person.dob) = 1 then cast(Person.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as UsrDOB
,Person.[Sex]				UsrSex
,usr.[EntRoleID]			UsrEntRoleID
,usr.[EntityID]				UsrEntityID

,emp.[EntRoleID]			EmpEntRoleID
,emp.[EntityID]				EmpEntityID
,dbo.valores('DENOMINACION', emp.ConsolidatedXML)	EmpDescription

,prof.[EntRoleID]			ProfEntRoleID
,prof.[EntityID]			ProfEntityID
,prof_pers.SurNames			ProfSurNames
,prof_pers.Names			ProfNames
,case when ISDATE(prof_pers.dob) = 1 then cast(prof_pers.dob as datetime) else cast('1800-01-01T00:00:00' as datetime) end as ProfDOB
,prof_pers.[Sex]				ProfSex

,sede.[EntRoleID]			SedeEntRoleID
,sede.[EntityID]			SedeEntityID
,dbo.valores('DENOMINACION', sede.ConsolidatedXML)	SedeDescription

,esp.[EntRoleID]			EspecialidadEntRoleID
,esp.[EntityID]				EspecialidadEntityID
,dbo.valores('DESCRIPCION', esp.ConsolidatedXML)	EspecialidadDescription

,presta.EntityID			PrestacionEntityID
,presta.[Description]		PrestacionDescription

from EntityRole usr
inner join Person on usr.EntityID = Person.EntityID and usr.RoleID = 998

inner join EntityRelation rel_ue on usr.EntityID = rel_ue.EntityRelatedID and rel_ue.RolID = 995 and rel_ue.RolRelatedID = 998 and rel_ue.RelationType = 'Usuario_permiso_empresa'
inner join EntityRole emp on rel_ue.EntityID = emp.EntityID and emp.RoleID = 995

left join EntityRelation rel_se on emp.EntityID = rel_se.EntityID and rel_se.RolID = 995 and rel_se.RolRelatedID = 994 and rel_se.RelationType = 'Instancia_Sede'
left join EntityRole sede on rel_se.EntityRelatedID = sede.EntityID and sede.RoleID = 994

left join EntityRelation rel_prof on emp.EntityID = rel_prof.EntityID and rel_prof.RolID = 995 and rel_prof.RolRelatedID = 403 and rel_prof.RelationType = 'Sede_Profesional'
left join EntityRole prof on rel_prof.EntityRelatedID = prof.EntityID and prof.RoleID = 403
left join Person prof_pers on prof.EntityID = prof_pers.EntityID

left join EntityRelation prof_esp on prof.EntityID = prof_esp.EntityID and prof_esp.RolID = 403 and prof_esp.RolRelatedID = 997 and prof_esp.RelationType = 'profesional-especialidad'
left join EntityRole esp on prof_esp.EntityRelatedID = esp.EntityID and esp.RoleID = 997

left join EntityRelation esp_presta on esp.EntityID = esp_presta.EntityID and esp_presta.RolID = 997 and esp_presta.RolRelatedID is null and esp_presta.RelationType = 'especialidad-prestacion'
left join Services presta on esp_presta.EntityRelatedID = presta.EntityID

{clausulaWhere}
";

			return await DapperIO.QueryAsync<UserBindingsDTO>(_connection, sql, parametros, _transaction).ConfigureAwait(false);
		}



	}
}
