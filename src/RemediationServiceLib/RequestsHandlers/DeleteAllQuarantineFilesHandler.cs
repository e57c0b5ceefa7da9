/*
 * Deletes every quarantined file that is not yet marked deleted. For each id, it sets the
 * inherited _quarantineId and reruns the single-file delete of its base handler. Each failure is
 * logged and collected rather than stopping the loop. At the end, an error is raised if every
 * delete failed, and PartialFailureException is raised if only some did. RequestHandlerBase maps
 * these to Failed and PartialFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon.Entities;
using RemediationDBLib;
using RemediationServiceContractLib;

namespace RemediationServiceLib.RequestsHandlers
{
    class DeleteAllQuarantineFilesHandler : DeleteQuarantinedFileHandler
    {
        /// <summary>
        /// Zero is handed to the base constructor because the ids to delete are chosen inside
        /// ExecuteOperation.
        /// </summary>
        private const long UNDEFINED_QUARANTINE_ID = 0;

        public DeleteAllQuarantineFilesHandler(long requestId)
            : base(requestId, UNDEFINED_QUARANTINE_ID, RequestType.DeleteAllQuarantinedFiles)
        {
        }

        /// <summary>
        /// No detail rows are written; the common Request row from the base is all that is
        /// recorded.
        /// </summary>
        protected override void AddRequestDetails()
        {
        }

        protected override void ExecuteOperation()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for id {0}", _requestInfo.RequestId);

            var list = RemediationDB.GetNotDeletedQuarantineList();

            var notDeletedList = new List<long>();

            foreach (long quarantineId in list)
            {
                // The base delete reads _quarantineId, so it must be set before each call.
                _quarantineId = quarantineId;

                try
                {
                    base.ExecuteOperation();  // delete a single quarantined file
                }
                catch (Exception exc)
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Failed deleting quarantine {0} : {1}", _quarantineId, exc.ToString());
                    notDeletedList.Add(quarantineId);
                }
            }

            // An empty list leaves notDeletedList empty, so the request succeeds. Example: 2
            // failures out of 5 gives PartialFailureException; 5 out of 5 gives the general
            // Exception.
            if (notDeletedList.Count != 0)
            {
                if (list.Count() == notDeletedList.Count)
                {
                    throw new Exception("Failure deleting all quarantined files");
                }

                throw new PartialFailureException("Failed to delete some quarantined files");
            }
        }

        /// <summary>
        /// Log entries are tagged with the base handler's type.
        /// </summary>
        static readonly Type _source = typeof(DeleteQuarantinedFileHandler);
    }
}
