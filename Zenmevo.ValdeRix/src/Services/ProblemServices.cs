/*
 * Records the problems attached to an act: a problem is inserted only when no problem with its
 * EntityID exists yet, and then it is linked to the act. InsertActProblemList replaces an act's
 * whole problem set, and InsertActProblem handles one problem and its link. The read methods pass
 * straight through to the repository. Each await finishes before the next call starts.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Services
{
    public class ProblemServices : ServiceWithDbContext
    {
        private ProblemRepository ProblemRepository;
        public ProblemServices(DBContext dBContext) : base(dBContext)
        {
            ProblemRepository = new ProblemRepository(_dbContext);
        }

        public async Task<IEnumerable<Problem>> InsertActProblemList(IEnumerable<Problem> problemList, string ActID, int EntRoleID)
        {
            if (problemList == null)
            {
                throw new ArgumentNullException(nameof(problemList));
            }

            if (string.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }

            var actProbList = new List<Problem>();

            // All existing problem links for the act are deleted first, so the list passed in
            // becomes the act's full set. An empty list leaves the act with no problems.
            await ProblemRepository.DeleteActProblem(ActID).ConfigureAwait(false);//Eliminar todos los problemas del acto y registrarlos nuevamente desde la app

            foreach (var problem in problemList)
            {
                problem.ActIDInit = ActID;
                problem.EntRoleID = EntRoleID;
                // Each problem is stamped with the act and EntRoleID before insertion. When a
                // problem already exists, the stored copy is returned instead, and these stamped
                // values are not saved onto it.
                var newProb = await InsertActProblem(problem, ActID).ConfigureAwait(false);
                actProbList.Add(newProb);
            }

            return actProbList;
        }

        public async Task<Problem> InsertActProblem(Problem problem, string ActID)
        {
            if (problem == null)
            {
                throw new ArgumentNullException(nameof(problem));
            }

            if (String.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }

            var newProb = await InsertProblem(problem).ConfigureAwait(false);

            await ProblemRepository.InsertActProblem(newProb.EntityID, ActID).ConfigureAwait(false);

            return newProb;
        }

        public async Task<Problem> InsertProblem(Problem problem)
        {
            if (problem == null)
            {
                // A null problem raises NullReferenceException here, unlike the
                // ArgumentNullException used by the other methods.
                throw new NullReferenceException();
            }

            var checkProb = await ProblemRepository.Get(problem.EntityID).ConfigureAwait(false);

            if (checkProb == null)
            {
                await ProblemRepository.Insert(problem).ConfigureAwait(false);
                return problem;
            }
            return checkProb;
        }

        public async Task<IEnumerable<Problem>> GetAll(int paciente)
        {
            return await ProblemRepository.GetAll(paciente).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Problem>> GetByAct(string ActID)
        {
            if (String.IsNullOrEmpty(ActID))
            {
                throw new ArgumentNullException(nameof(ActID));
            }

            return await ProblemRepository.GetByAct(ActID).ConfigureAwait(false);
        }
    }
}
