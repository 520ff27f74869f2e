/*
 * Wraps three data-access objects behind argument checks for medicaments. Patient medicaments and
 * their links to acts go through the first database context, and catalog lookups and searches go
 * through the second. Both contexts must be non-null at construction, and each IO object takes its
 * context's connection and transaction, so work done here joins whatever transaction the caller
 * opened. Insert chains two calls: a material row is inserted first, and its entity id is copied
 * onto the medicament before the medicament is saved.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Repositories
{
    public class MedicamentRepository
    {
        /// <summary>
        /// MedicamentIO and MaterialIO are built on the first context, and both receive the same
        /// connection and transaction.
        /// </summary>
        private Zenmevo.Webfeel.IO.MedicamentIO MedicamentIO;
        private Zenmevo.Webfeel.IO.MaterialIO MaterialIO;
        /// <summary>
        /// Bound to the second context, it serves every catalog read: GetAll, Search,
        /// GetMedicamentCEDescription and SearchPrincipioActivo.
        /// </summary>
        private Zenmevo.Webfeel.IO.MedicamentDatabaseIO PharmacologicalManualIO;

        public MedicamentRepository(DBContext dBContextWebFeel,
                                    DBContext dbContextPharma)
        {
            // Each context is checked before any IO object is built, so a null second context
            // fails without anything being created from the first.
            if (dBContextWebFeel == null)
            {
                throw new ArgumentNullException(nameof(dBContextWebFeel));
            }

            if (dbContextPharma == null)
            {
                throw new ArgumentNullException(nameof(dbContextPharma));
            }

            this.MedicamentIO = new Zenmevo.Webfeel.IO.MedicamentIO(dBContextWebFeel.Connection, dBContextWebFeel.Transaction);
            this.MaterialIO = new Zenmevo.Webfeel.IO.MaterialIO(dBContextWebFeel.Connection, dBContextWebFeel.Transaction);
            this.PharmacologicalManualIO = new Zenmevo.Webfeel.IO.MedicamentDatabaseIO(dbContextPharma.Connection, dbContextPharma.Transaction);
        }

        public Medicament Get(string EntityID)
        {
            // A null id returns null without querying. An empty string is not caught here and
            // still reaches the lookup.
            if (EntityID == null)
            {
                return null;
            }
            return this.MedicamentIO.Get(EntityID);
        }
        
        public async System.Threading.Tasks.Task<IEnumerable<Medicament>> GetAllFromPatient(int paciente)
        {
            return await MedicamentIO.GetAllFromPatient(paciente).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task<IEnumerable<Medicament>> GetHistorialFromPatientByActTypeIds(int paciente, IEnumerable<int> actTypeIds)
        {
            // Only the id list is checked. An empty list is passed through to the IO call.
            if (actTypeIds == null)
            {
                throw new ArgumentNullException(nameof(actTypeIds));
            }
            return await MedicamentIO.GetHistorialFromPatientByActTypeIds(paciente, actTypeIds).ConfigureAwait(false);
        }

        internal void DeleteActMedicament(string actID)
        {
            // Unlike Get, an empty id is rejected here as well as null, and both cases are
            // reported as ArgumentNullException.
            if (string.IsNullOrEmpty(actID))
            {
                throw new ArgumentNullException(nameof(actID));
            }
            this.MedicamentIO.DeleteActMedicament(actID);
        }
        public async System.Threading.Tasks.Task<Medicament> Insert(Medicament medicament, string user = null)
        {
            if (medicament == null)
            {
                throw new ArgumentNullException(nameof(medicament));
            }
            // The material insert is synchronous and must come first. Its EntityID overwrites any
            // id already on the medicament, so the material and the medicament end up sharing one
            // id. A null user is passed through unchanged.
            var materialInserted = this.MaterialIO.Insert(user);
            medicament.EntityID = materialInserted.EntityID;
            return await this.MedicamentIO.Insert(medicament).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task<PagedList<MedicamentCatalog>> GetAll(int start, int limit)
        {
            // Gives the same call as Search with its defaults: no description filter and a
            // sale-type value of 0.
            return await PharmacologicalManualIO.GetAll(start, limit, null, 0).ConfigureAwait(false);
        }

        public async System.Threading.Tasks.Task<PagedList<MedicamentCatalog>> Search(int start, int limit, string desc = null, int tipoventa = 0)
        {
            return await PharmacologicalManualIO.GetAll(start, limit, desc, tipoventa).ConfigureAwait(false);
        }
        
        public void InsertActMedicament(string medicamentEntityID, string ActID)
        {
            if (string.IsNullOrEmpty(medicamentEntityID))
            {
                throw new ArgumentNullException(nameof(medicamentEntityID));
            }

            if (string.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }

            // The argument order flips here: the IO call takes the act id first and the medicament
            // id second.
            this.MedicamentIO.InsertActMedicament(ActID, medicamentEntityID);
        }

        public async System.Threading.Tasks.Task<IEnumerable<Medicament>> GetByAct(string ActID, bool useCollate = false)
        {
            if (string.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }
            // The useCollate flag is passed straight through and defaults to false.
            return await this.MedicamentIO.GetByAct(ActID, useCollate).ConfigureAwait(false);
        }
        
        public IEnumerable<object> GetByActForPrescription(string ActID)
        {
            if (string.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }

            return this.MedicamentIO.GetByActForPrescription(ActID);
        }

        public async System.Threading.Tasks.Task<IEnumerable<MedicamentCatalog>> GetMedicamentCEDescription(IEnumerable<string> CECodeValues)
        {
            // Only null is rejected. An empty code list still goes to the second context's
            // GetMany.
            if (CECodeValues == null)
            {
                throw new ArgumentNullException(nameof(CECodeValues));
            }

            return await this.PharmacologicalManualIO.GetMany(CECodeValues).ConfigureAwait(false);
        }
        public async System.Threading.Tasks.Task<PagedList<MedicamentCatalog>> SearchPrincipioActivo(int start, int limit, string desc = null)
        {
            return await PharmacologicalManualIO.SearchPrincipioActivo(start, limit, desc).ConfigureAwait(false);
        }
    }
}
