/*
 * Drains the shared queue on a dedicated thread, turning each queued PowerShell pipeline into one
 * XML document and writing it, gzip-compressed or plain, to the farm configuration directory.
 * ProcessPowerShellQueue loops until a stop has been requested and the queue is empty; each item
 * goes through ExportPowerShellOutputToXml, which appends ConvertTo-XML to the pipeline, invokes
 * it and writes the single string result. GetFriendlyPipelineCommandName supplies the readable
 * command text used in log lines and warnings. Failures of one item, of the whole loop, or
 * unexpected result counts become warnings in the shared message list rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Melretro.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup.PowerShell
{
    internal sealed class PipelineConsumer : ThreadControl
    {
        private readonly PipelineQueue pipelineQueue;
        private readonly StorageSession storageSession;
        private readonly string farmConfigDirectory;
        private readonly bool compressData;
        private readonly IList<OperationMessage> operationMessages;

        internal PipelineConsumer(PipelineQueue pipelineQueue, StorageSession storageSession, string backupSetDirectory, bool compressData, IList<OperationMessage> operationMessages)
        {
            this.pipelineQueue = pipelineQueue;
            this.storageSession = storageSession;
            this.compressData = compressData;
            this.farmConfigDirectory = Path.Combine(backupSetDirectory, "SPBFarmConfiguration");
            this.operationMessages = operationMessages;
        }

        internal void ProcessPowerShellQueue()
        {
            try
            {
                SetRunning();

                for (;;)
                {
                    // Both conditions are needed: stopping alone would drop items still queued, so
                    // the loop keeps exporting until the queue is empty.
                    if (Stopping && pipelineQueue.Count == 0)
                    {
                        break;
                    }

                    PipelineDescriptor nextPipeline = pipelineQueue.Dequeue();

                    // The pipeline is disposed after every attempt, whether the export succeeded
                    // or threw.
                    using (nextPipeline.Pipeline)
                    {
                        try
                        {
                            ExportPowerShellOutputToXml(nextPipeline);
                        }
                        catch (Exception ex)
                        {
                            // A failure here affects only this pipeline: it is logged as warning
                            // 1210032 and the loop goes on with the next item.
                            string message = string.Format(ErrorMessages._1210032, GetFriendlyPipelineCommandName(nextPipeline), ex.Message);
                            Logger.Instance.Warn(message, ex);
                            operationMessages.Add(new OperationMessage(1210032, message, OperationMessageLevel.Warning));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside a single export, such as from Dequeue; the loop
                // ends and warning 1210033 is recorded.
                string message = string.Format(ErrorMessages._1210033, ex.Message);
                Logger.Instance.Warn(message, ex);
                operationMessages.Add(new OperationMessage(1210033, message, OperationMessageLevel.Warning));
            }
            finally
            {
                // Set in finally so the queue is flagged whether the loop ended by a stop or by an
                // exception, before this object reports itself stopped.
                pipelineQueue.ConsumerThreadStopped = true;
                SetStopped();
                Logger.Instance.Debug("Pipeline consumer thread is stopped!");
            }
        }

        private void ExportPowerShellOutputToXml(PipelineDescriptor pipelineDescriptor)
        {
            // For example, Filename "Farm" gives Farm.pbfc under SPBFarmConfiguration when
            // compressing, else Farm.xml.
            string outfile = Path.Combine(farmConfigDirectory, string.Format("{0}{1}", pipelineDescriptor.Filename, (compressData ? ".pbfc" : ".xml")));
            string commandName = GetFriendlyPipelineCommandName(pipelineDescriptor);
            Logger.Instance.Debug("Exporting PowerShell command \"" + commandName + "\" to file " + Path.GetFileName(outfile));

            // With -As String, ConvertTo-XML returns the whole document as one string, which is
            // why exactly one result is expected below.
            var convertToXmlCmdlet = pipelineDescriptor.Pipeline.AddCommand("ConvertTo-XML").AddParameter("NoTypeInformation").AddParameter("As", "String");
            if (pipelineDescriptor.ConvertToXmlDepth != null)
            {
                convertToXmlCmdlet = convertToXmlCmdlet.AddParameter("Depth", pipelineDescriptor.ConvertToXmlDepth);
            }

            var pipelineResults = convertToXmlCmdlet.Invoke<string>();

            // With zero or several strings no file is written; the two cases get separate warning
            // codes, 1210035 and 1210034.
            if (pipelineResults.Count != 1)
            {
                string message;
                if (pipelineResults.Count > 1)
                {
                    message = string.Format(ErrorMessages._1210034, commandName);
                    operationMessages.Add(new OperationMessage(1210034, message, OperationMessageLevel.Warning));
                }
                else
                {
                    message = string.Format(ErrorMessages._1210035, commandName);
                    operationMessages.Add(new OperationMessage(1210035, message, OperationMessageLevel.Warning));
                }
                Logger.Instance.Warn(message);
                return;
            }

            using (Stream outputStream = storageSession.ConstructWriteStream(outfile, compressData))
            {
                if (compressData)
                {
                    // leaveOpen is false, so disposing the gzip stream also closes outputStream
                    // before the outer using disposes it.
                    using (GZipStream compressedStream = new GZipStream(outputStream, CompressionMode.Compress, false))
                    using (StreamWriter writer = new StreamWriter(compressedStream))
                    {
                        writer.Write(pipelineResults[0]);
                        writer.Flush();
                    }
                }
                else
                {
                    using (StreamWriter writer = new StreamWriter(outputStream))
                    {
                        writer.Write(pipelineResults[0]);
                        writer.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Commands are joined with " | ", so Get-A followed by Select-Object gives "Get-A |
        /// Select-Object", and a pipeline with no commands gives an empty string. Once
        /// ExportPowerShellOutputToXml has run, the ConvertTo-XML it added is part of the name.
        /// </summary>
        private static string GetFriendlyPipelineCommandName(PipelineDescriptor pipelineDescriptor)
        {
            //Join each command's CommandText together in a string
            StringBuilder nameBuilder = new StringBuilder();
            bool firstCommand = true;
            foreach (var command in pipelineDescriptor.Pipeline.Commands.Commands)
            {
                if (firstCommand)
                {
                    nameBuilder.Append(command.CommandText);
                    firstCommand = false;
                }
                else
                {
                    nameBuilder.AppendFormat(" | {0}", command.CommandText);
                }
            }
            return nameBuilder.ToString();
        }
    }
}
