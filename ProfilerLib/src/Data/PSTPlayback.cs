/*
 * Abstract .pst source. OpenDirectory builds a PSTFile for each .pst file in the directory in
 * GetFiles order and keeps those whose ReadHeader succeeds, so any file that can be opened is kept
 * even if its times could not be read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProfilerLib.Data
{
    abstract class PSTPlayback : BasePlayback
    {
        PSTFile[] profilerFiles;

        int pstFileFrameCounter;
        int pstFileCounter;

        DateTime startTime;
        DateTime endTime;

        public void OpenDirectory(DirectoryInfo dir)
        {
            FileInfo[] pstFiles = dir.GetFiles("*.pst");
            List<PSTFile> validPstFiles = new List<PSTFile>();
            for (int i=0; i<pstFiles.Length; i++)
            {
                PSTFile pstFile = new PSTFile(pstFiles[i]);
                if (pstFile.ReadHeader())
                {
                    validPstFiles.Add(pstFile);
                }
            }

            profilerFiles = validPstFiles.ToArray();
        }
      
    }
}
