/*
 * Static helpers shared by the request handlers. Two lookups load the stored quarantine request
 * for an id and read its original file path or its file-stream flag. A failed lookup is logged as
 * a warning and returns null or false instead of throwing. TerminateProcessHelper walks a set of
 * processes and terminates each one, optionally only those whose start time matches a given
 * creation time. It passes false-positive rejections up unchanged, skips processes it can no
 * longer reach, and wraps any other failure in ProcessTerminationFailureException.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ServiceModel;
using RemediationCommon.Entities;
using RemediationDBLib;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using QuarantineOperationsLib;

namespace RemediationServiceLib.Helper
{
    public static class RequestHandlerHelper
    {
        /// <summary>
        /// Reads the path from the QuarantineRequest stored under quarantineId. If loading or
        /// reading throws, it logs a warning and returns null, so callers must handle a null path.
        /// </summary>
        public static string GetOriginalFilePath(RemediationDB db, long quarantineId)
        {
            try
            {
                QuarantineRequest quarantineReq = new QuarantineRequest();
                quarantineReq.GetRequestById(quarantineId);
                return quarantineReq.GetOriginalFilePath();
            }
            catch
            {
                CallbackLogManager.Instance.WarnFormat(_source, "Could not find the original file name with quarantineId: [{0}]", quarantineId);
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetOriginalFilePath, but reads IsFileStream. Any failure gives false,
        /// which callers treat the same as an ordinary file.
        /// </summary>
        public static bool GetIsFileStream(RemediationDB db, long quarantineId)
        {
            try
            {
                QuarantineRequest quarantineReq = new QuarantineRequest();
                quarantineReq.GetRequestById(quarantineId);
                return quarantineReq.IsFileStream;
            }
            catch
            {
                CallbackLogManager.Instance.WarnFormat(_source, "Could not find the original file name with quarantineId: [{0}]", quarantineId);
            }

            return false;
        }

        /// <summary>
        /// Returns true if at least one process was terminated. Example: creationTime 1000 while a
        /// process's StartTime converts to 1200 ms, so that process is logged and skipped; if every
        /// process is skipped this way, the result is false. A null creationTime turns the check
        /// off.
        /// </summary>
        public static bool TerminateProcessHelper(IEnumerable<Process> processList, bool ignoreReputation, long? creationTime)
        {
            // Enumerable - the terminated process might be released by the client during the whole termination operation 
            bool terminatedProcesses = false;

            foreach (var process in processList)
            {
                // Process members throw InvalidOperationException when the process has already
                // exited. That exception is swallowed below, so such a process is skipped and not
                // counted as terminated.
                try
                {
                    if (creationTime != null)
                    {
                        var processCreationTime = process.StartTime.ToUnixTimeInMilliseconds();
                        // Only an exact millisecond match lets termination go ahead. A process now
                        // holding the same id with a different start time is left alone.
                        if (processCreationTime != creationTime.Value)
                        {
                            CallbackLogManager.Instance.WarnFormat(_source, "Skipping process {0}, incorrect creation time: Received: {1} calculated {2}",
                                process.Id, creationTime.Value, processCreationTime);
                            continue;
                        }
                    }

                    CallbackLogManager.Instance.InfoFormat(_source, "Terminating process {0} with creation time {1}", process.Id, process.StartTime);
                    QuarantineOperations.TerminateProcess(process, ignoreReputation);
                    terminatedProcesses = true;
                }
                catch (FalsePositiveTerminationException)
                {
                    // Rethrown as is so the calling handler can map it to its own status.
                    throw;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception e)
                {
                    // Any other failure stops the loop, so later processes in the sequence are not
                    // attempted.
                    throw new ProcessTerminationFailureException(String.Format("Failed to terminate process {0}", e.ToString()));
                }
            }
            return terminatedProcesses;
        }

        /// <summary>
        /// Type used to tag this class's log entries.
        /// </summary>
        static readonly Type _source = typeof(RequestHandlerHelper);
    }
}
