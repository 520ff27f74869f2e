/*
 * Wraps a medicament repository built from two database contexts, adding argument checks and
 * post-processing to its results. Writes for an act go from InsertActMedicamentList through
 * InsertActMedicament to InsertMedicament, which reuses a stored record when one is found and
 * otherwise inserts, and the act is then linked to that record's id. Reads by patient or act pass
 * through GetMedicamentCEDescription, which fills code descriptions from one batched catalog
 * lookup. The search methods hand paging straight to the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services
{
    public class MedicamentServices
    {

        /// <summary>
        /// Built once in the constructor from both contexts; every method reads or writes through
        /// it.
        /// </summary>
        private Repositories.MedicamentRepository MedicamentRepository;

        public MedicamentServices(DBContext dBContextWebFeel, DBContext dBContextPharma)
        {
            MedicamentRepository = new Repositories.MedicamentRepository(dBContextWebFeel, dBContextPharma);
        }

        /// <summary>
        /// Replaces the act's medicament links: existing links are deleted first, then each item is
        /// saved and linked in input order, so an empty list just clears the act. The returned list
        /// holds the saved or reused records, which can be different objects from the inputs.
        /// </summary>
        public async Task<IEnumerable<Models.Medicament>> InsertActMedicamentList(IEnumerable<Medicament> medicamentList, string ActID, int EntRoleID)
        {
            if (medicamentList == null)
                throw new ArgumentNullException(nameof(medicamentList));
            if (string.IsNullOrEmpty(ActID))
                throw new ArgumentNullException(nameof(ActID));

            List<Medicament> actMedList = new List<Medicament>();

            MedicamentRepository.DeleteActMedicament(ActID);

            foreach (var med in medicamentList)
            {
                // Sets the role id on the caller's own objects before saving.
                med.EntRoleID = EntRoleID;
                var savedMed = await InsertActMedicament(med, ActID).ConfigureAwait(false);
                actMedList.Add(savedMed);
            }

            return actMedList;
        }

        public async Task<IEnumerable<Medicament>> GetAllFromPatient(int paciente)
        {
            var list = await MedicamentRepository.GetAllFromPatient(paciente).ConfigureAwait(false);

            return await this.GetMedicamentCEDescription(list).ConfigureAwait(false);
        }
        public async Task<PagedList<MedicamentCatalog>> SearchPrincipioActivo (int start, int limit, string desc = null)
        {
            
            return await MedicamentRepository.SearchPrincipioActivo(start, limit, desc);
        }
        public async Task<PagedList<MedicamentCatalog>> Search(int start, int limit, string desc = null)
        {
            return await MedicamentRepository.Search(start, limit, desc, 0);
        }

        public async Task<Medicament> InsertActMedicament(Medicament medicament, string ActID)
        {
            if (medicament == null)
                throw new ArgumentNullException(nameof(medicament));
            if (string.IsNullOrEmpty(ActID))
                throw new ArgumentNullException(nameof(ActID));

            var savedMed = await InsertMedicament(medicament).ConfigureAwait(false);
            // Links the id of the returned record, so when a stored medicament is reused the act
            // points at it rather than at the input object.
            MedicamentRepository.InsertActMedicament(savedMed.EntityID, ActID);

            return savedMed;
        }
        public async Task<Medicament> InsertMedicament(Medicament medicament)
        {
            if (medicament == null)
                throw new NullReferenceException();

            // The lookup runs even when EntityID is null. A record is inserted when there is no id
            // or the id matches nothing, e.g. id "A1" with no stored row; then the input object
            // itself is returned.
            var existingMedicament = MedicamentRepository.Get(medicament.EntityID);
            if (medicament.EntityID == null || existingMedicament == null)
            {
                await MedicamentRepository.Insert(medicament, null).ConfigureAwait(false);
                return medicament;
            }

            return existingMedicament;
        }
        public async Task<IEnumerable<Models.Medicament>> GetByAct(string ActID, bool useCollate = false)
        {
            if (string.IsNullOrEmpty(ActID))
                throw new ArgumentNullException(nameof(ActID));

            var medications = await MedicamentRepository.GetByAct(ActID, useCollate).ConfigureAwait(false);
            // Null or empty repository results give an empty sequence here, unlike
            // GetMedicamentCEDescription, which returns null for an empty input.
            if (medications == null || medications.Count() == 0)
                return Enumerable.Empty<Medicament>();

            return await GetMedicamentCEDescription(medications).ConfigureAwait(false);
        }

        public IEnumerable<dynamic> GetByActForPrescription(string ActID)
        {
            if (string.IsNullOrEmpty(ActID))
                throw new ArgumentNullException(nameof(ActID));
            return MedicamentRepository.GetByActForPrescription(ActID);
        }

        public async Task<IEnumerable<Models.Medicament>> GetMedicamentCEDescription(IEnumerable<Medicament> medicaments)
        {
            if (medicaments == null)
                throw new ArgumentNullException(nameof(medicaments));

            List<string> parameters = new List<string>();
            // Both code kinds go into one key list with nulls dropped and duplicates removed, so a
            // single catalog query serves every medicament.
            parameters.AddRange(medicaments.Select(m => m.CE_CodeValue).Where(k => k != null));
            parameters.AddRange(medicaments.Select(m => m.ExtCode_CodeValue).Where(k => k != null));

            var medcat = await MedicamentRepository.GetMedicamentCEDescription(parameters.Distinct()).ConfigureAwait(false);


            foreach (var medicament in medicaments)
            {
                // A code that is null or absent from the catalog leaves its description null;
                // Single throws if the catalog returns two rows with the same COD_ITEM.
                medicament.CE_CodeDescription = medicament.CE_CodeValue == null || !medcat.Any(m => m.COD_ITEM == medicament.CE_CodeValue) ? null :
                    medcat.Single(m => m.COD_ITEM == medicament.CE_CodeValue).Description;
                medicament.ExtCode_CodeDescription = medicament.ExtCode_CodeValue == null || !medcat.Any(m => m.COD_ITEM == medicament.ExtCode_CodeValue) ? null :
                    medcat.Single(m => m.COD_ITEM == medicament.ExtCode_CodeValue).Description;

            }

            // Returns the same sequence with descriptions filled in place, or null when it holds
            // no items.
            return medicaments.Any() ? medicaments : null;
        }
    }
}
