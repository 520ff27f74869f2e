/*
 * Saves a person together with its roles and each role's relations, and creates the person first
 * when it has no EntityID. The person's ID and identity fields are pushed down onto every role,
 * and each role's EntityID and RoleID onto its relations, before each row is inserted or updated.
 * All IO and repository objects are built on the context's connection and transaction.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Collections.Generic;


namespace Zenmevo.ValdeRix.Services
{
    public class PersonService : ServiceWithDbContext
    {
        public PersonService(DBContext dBContext) : base(dBContext)
        {
        }

        public Person GetWithRolesAndRelations(string entityId)
        {
            var rolesIO = new PersonIO(_dbContext.Connection, _dbContext.Transaction);
            return rolesIO.GetWithRolesAndRelations(entityId, null);
        }

        public void UpdateRolesAndRelations(Person person)
        {
            if (person == null)
            {
                throw new ArgumentNullException(nameof(person));
            }

            var rolesIO = new PersonIO(_dbContext.Connection, _dbContext.Transaction);
            var rolesRepo = new EntityRoleRepository<EntityRole>(_dbContext);
            var relationsIO = new EntityRelationIO(_dbContext.Connection, _dbContext.Transaction);

            // A blank EntityID marks a new person. The ID returned by Create is written back so
            // that the roles below can reference it.
            if (string.IsNullOrWhiteSpace(person.EntityID))
            {
                var newPerson = rolesIO.Create(person, null);
                person.EntityID = newPerson.EntityID;
            }

            // A null Roles collection throws here. Roles with EntRoleID 0 are inserted and the
            // others updated; each must be a PersonRole, or the cast throws InvalidCastException.
            foreach (var role in person.Roles)
            {
                role.EntityID = person.EntityID;
                role.DateFrom = role.DateFrom ?? DateTime.Today;
                role.Names = person.Names;
                role.SurNames = person.SurNames;
                role.DOB = person.DOB;
                role.Sexo = person.Sexo;
                if (role.EntRoleID == 0)
                {
                    rolesRepo.Insert((PersonRole)role);
                }
                else
                {
                    rolesRepo.Update((PersonRole)role);
                }
                foreach (var relation in role.Relations ?? new List<EntityRelation>())
                {
                    relation.DateFrom = relation.DateFrom ?? DateTime.Today;
                    relation.EntityRelatedID = role.EntityID;
                    relation.RolRelatedID = role.RoleID;
                    // Whatever XMLData held is wrapped as the ExternalID, so 123 becomes
                    // <EntityRelation><ExternalID>123</ExternalID></EntityRelation>. Running this
                    // again on the same objects wraps the value a second time.
                    relation.XMLData = "<EntityRelation>" +
                    "<ExternalID>" + relation.XMLData + "</ExternalID>" +
                    "</EntityRelation>";
                    if (relation.IdRelation == 0)
                    {
                        relationsIO.Insert(relation);
                    }
                    else
                    {
                        relationsIO.Update(relation);
                    }
                }
            }
        }
    }
}
