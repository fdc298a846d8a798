/*
 * Moves files between local disk and Azure Blob Storage, one blob per user slot. Both transfers
 * split a "user/slot" key with split, open the storage account from the connection string held in
 * Reality.ini, and use the lowercased user part as the container name and the slot part as the
 * blob name. Each returns true on success and false otherwise, passing a readable reason out and
 * logging caught exceptions.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

/* Azure Storage */

namespace balls.server
{
    class Azure
    {
        /// <summary>
        /// Splits at the first slash only, so "u1/s003" gives user "u1" and slot "s003", and
        /// "a/b/c" gives user "a" and slot "b/c"; with no slash the whole string is the user and
        /// the slot falls back to "s999".
        /// </summary>
        public static void split(string bf, out string user, out string slot)
        {
            user = bf;
            slot = "s999";

            int i = bf.IndexOf("/");
            if (i < 0)
            {
                return;
            }

            user = bf.Substring(0, i);
            slot = bf.Substring(i + 1);
        }

        // Downloads a cells slotnnn file to ./downloads/slotnnn
        public static bool get_blob(string userslot, string fname, out string reason)
        {
            string user;
            string slot;

            split(userslot, out user, out slot);

            // The out parameter must be assigned on every path, so a default is set before
            // anything can throw; the catch block replaces it.
            reason = "get_blob: early fault";
            try
            {
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Reality.ini.get("StorageConnectionString"));

                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                // Azure container names must be lowercase, hence ToLower on the user part.
                CloudBlobContainer container = blobClient.GetContainerReference(user.ToLower());
                CloudBlockBlob blob = container.GetBlockBlobReference(slot);
                if (blob == null)
                {
                    return false;
                }

                // Pulls down from azure into directory 'user' it then loads it into the database
                // (downloads/<user> has to exist)
                if (!Directory.Exists(fname.path_only()))
                {
                    Directory.CreateDirectory(fname.path_only());
                }
                // FileMode.Create truncates any earlier file; if the download throws, the stream
                // is closed but a partial file may remain.
                FileStream fileStream = new FileStream(fname, FileMode.Create);
                try
                {
                    // No container is created here, so a missing container or blob makes the
                    // download throw and the catch returns false.
                    blob.DownloadToStream(fileStream);
                }
                finally
                {
                    fileStream.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.log("get_blobe failed {0} {1}", ex.Message, ex.ToString());
                reason = string.Format("get_blob: {0} {1}", fname, ex.Message);
                return false ;
            }
        }

        // putblob
        public static bool put_blob(string userslot, string fname, out string reason)
        {
            string user;
            string slot;

            split(userslot, out user, out slot);

            reason = "get_blob: early fault";
            try
            {
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Reality.ini.get("StorageConnectionString"));

                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
                // Retrieve a reference to a container.
                CloudBlobContainer container = blobClient.GetContainerReference(user.ToLower());
                
                // Upload creates the user's container on first use, which download relies on
                // later.
                container.CreateIfNotExists();
                // Retrieve reference to the slot's blob.
                CloudBlockBlob blob = container.GetBlockBlobReference(slot);
    
                // Set before the null check so an early false return carries this reason.
                reason = "could not get blobref";
                if (blob == null)
                {
                    return false;
                }

                // A missing local file throws here and is reported through the catch block.
                Stream fileStream = System.IO.File.OpenRead(fname);
               
                try
                {
                    blob.UploadFromStream(fileStream);
                }
                finally
                {
                    // Runs even when the upload throws, so the file handle is released before the
                    // catch logs the failure.
                    fileStream.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.log("put_blob failed {0} {1}", ex.Message, ex.ToString());
                reason = string.Format("put_blob: {0} {1}", fname, ex.Message);
                return false;
            }
        }
    }
}
