/*
 * Turns posted person data, whose roles arrive as loose key-value dictionaries, into a Person
 * entity with typed roles. ToPerson copies the basic person fields first. It then takes each role
 * dictionary in turn: it checks RoleID, turns any Relations JSON array into a list of
 * dictionaries, and lets the supplied AutoMapper instance build the role subtype that RoleID
 * selects.
 */
using AutoMapper;
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class PostPersonDTO : Zenmevo.Webfeel.Models.Entities.Person
    {
        public IEnumerable<Dictionary<string, object>> Roles { get; set; }

        public Zenmevo.Webfeel.Models.Entities.Person ToPerson(IMapper mapper)
        {
            var person = new Zenmevo.Webfeel.Models.Entities.Person
            {
                EntityID = this.EntityID,
                Names = this.Names,
                SurNames = this.SurNames,
                DOB = this.DOB,
                Sexo = this.Sexo
            };


            // When Roles is null or empty, the loop is skipped and person.Roles keeps whatever
            // default Person gives it.
            if (Roles?.Any() == true)
            {
                var newRoles = new List<PersonRole>();

                foreach (var dico in Roles)
                {


                    // The copy uses a case-insensitive comparer, so keys such as roleid or ROLEID
                    // match. The caller's dictionary stays unchanged when Relations is replaced
                    // below. Two keys that differ only in case make this constructor throw.
                    var ignorCaseDico = new Dictionary<string, object>(dico, StringComparer.OrdinalIgnoreCase);
                    // RoleID must be present, boxed as a long and no larger than int.MaxValue, or
                    // a BusinessException is thrown. A value boxed as an int fails too, and
                    // negative values pass this check.
                    if (!ignorCaseDico.ContainsKey("RoleID") || !(ignorCaseDico["RoleID"] is long) || (long)ignorCaseDico["RoleID"] > 2147483647)
                    {
                        throw new BusinessException("Textos.ParametrosIncorrectos");
                    }

                    PersonRole role;
                    // The range check above keeps this narrowing cast from overflowing.
                    int val = (int)(long)ignorCaseDico["RoleID"];

                    if (ignorCaseDico.ContainsKey("Relations"))
                    {
                        var json = ignorCaseDico["Relations"];
                        // A Relations value that is not a JArray throws ArgumentException.
                        if (!(json is JArray))
                        {
                            throw new ArgumentException();
                        }

                        var jarray = json as JArray;
                        var relations = new List<Dictionary<string, object>>();
                        foreach (var item in jarray)
                        {
                            var dictRel= item.ToObject<Dictionary<string,object>>();
                            relations.Add(dictRel);
                        }
                        // Each array element has become its own dictionary, so the mapper receives
                        // plain dictionaries in place of JSON tokens.
                        ignorCaseDico["Relations"] = relations;

                    }

                    // Example: a RoleID of 403 maps to Profesional, and an unlisted ID such as 1
                    // maps to the base PersonRole.
                    switch (val)
                    {
           
                        case 200:
                            role = mapper.Map<Agendable>(ignorCaseDico);
                            break;
                        case 403:
                            role = mapper.Map<Profesional>(ignorCaseDico);
                            break;
                        case 998:
                            role = mapper.Map<Usuario>(ignorCaseDico);
                            break;
                        default:
                            role = mapper.Map<PersonRole>(ignorCaseDico);
                            break;
                    }

                    newRoles.Add(role);
                }

                person.Roles = newRoles;

            }

            return person;

        }

    }
}
