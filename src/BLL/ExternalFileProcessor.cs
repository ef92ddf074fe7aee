/*
 * Works out source, destination, relative path and public URL for each file of an imported
 * property, resolving names against the folder of the import archive file. DecorateFileUrls sets
 * the firm and branch ids and the per-property counters that the private path builders read, and
 * it drops files that are invalid or outside trusted locations. JoinFloorplans and CopyFiles then
 * work from the SourceFile, RelativePath and DestinationFile values it has filled in.
 * JoinFloorplans may merge several image floorplans into one GIF, and CopyFiles writes the files
 * to the destination folder. DecorateSolexFileUrls is a separate path that keeps the given URLs
 * and clears the source files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DataLoader.Common.Model;
using Telderix.Applications.Common;
using Teldalin.Web.Model.DataModels;

namespace DataLoader.Common.BLL
{
    /// <summary>
    /// Holds per-property state between calls, so one property's DecorateFileUrls result should be
    /// used before the next property is decorated.
    /// </summary>
    public class ExternalFileProcessor
    {
        /// <summary>
        /// The directory of this path is the root that relative file names are resolved against,
        /// and the root they must stay inside.
        /// </summary>
        private readonly string FArchiveFileName;
        /// <summary>
        /// Prefixed to every RelativePath with a backslash to form DestinationFile.
        /// </summary>
        private string fDestinationFolder;
        /// <summary>
        /// Copied from the property at the start of DecorateFileUrls and read by
        /// BuildRelativeFilepath when it builds folder paths.
        /// </summary>
        private int firmId;
        private int branchId;

        private string imageServer;
        /// <summary>
        /// UNC prefixes checked by IsTrustedPath, matched case-insensitively as leading text.
        /// </summary>
        private StringCollection trustedPaths;
        /// <summary>
        /// Relative path, with forward slashes and a .jpg extension, of the first agent image seen
        /// in the last DecorateFileUrls call.
        /// </summary>
        private string imagefilename1 = "";
        /// <summary>
        /// Relative path of the first detail sheet without a URL, with forward slashes and .pdf
        /// replaced by .DOC.
        /// </summary>
        private string detailSheet = "";

        /// <summary>
        /// Counters used by DecorateFileModel: floorplans start at 1 and detail sheets at 2. Each
        /// use increments them, so later files of a type get distinct suffixes.
        /// </summary>
        private int floorplanSuffix = 1;
        private int detailSheetSuffix = 2;

        /// <summary>
        /// Fixed top folder of every relative path this class builds.
        /// </summary>
        public static string ImageSubFolder
        {
            get { return "tp";}
        }
        
        public string ImageFileName1
        {
            get { return imagefilename1; }
        }

        public string DetailSheet
        {
            get { return detailSheet; }
        }
        
        public string FDestinationFolder
        {
            get { return fDestinationFolder; }
            set { fDestinationFolder = value; }
        }     

        /// <summary>
        /// Constructor for archive file
        /// </summary>
        /// <param name="importFile"></param>
        /// <param name="imageFTPRoot">If the request is locally made (i.e localhost, 127.0.0.1 our url `may contain port number in it so we allow user to change the FTP root as per what they want to be in img tag in xml</param>
        public ExternalFileProcessor(string importFile, string imageFTPRoot, string imageServer, StringCollection trustedPaths)
        {
            // The constructor only stores settings; no file system access happens until a decorate
            // or copy call.
            FArchiveFileName = importFile;
            FDestinationFolder = imageFTPRoot;
            this.imageServer = imageServer;
            this.trustedPaths = trustedPaths;
        }

        private string BuildExternalUrl(string relativePath)
        {
            // Backslashes become forward slashes, so "tp\5\2\ECIMAGE1\9.jpg" becomes the image
            // server followed by /tp/5/2/ECIMAGE1/9.jpg.
            return string.Format("{0}/{1}", this.imageServer, relativePath.Replace("\\", "/"));
        }

        private string GetExtension(string path)
        {
            // Returns the extension with its dot, or an empty string for null or empty input.
            string ext = "";
            if (!string.IsNullOrEmpty(path))
            {
                ext = Path.GetExtension(path);
            }
            return ext;
        }

        /// <summary>
        /// Works out the URLS, paths etc for files.
        /// </summary>
        /// <param name="prop"></param>
        public void DecorateFileUrls(PropertyImportModel prop)
        {
            try
            {
                // Each flag stays true until the first file of its type is handled. Only the first
                // URL-less detail sheet and floorplan take the fixed single-file paths, and only
                // the first agent image sets ImageFileName1.
                bool imageUpdated = true;
                bool detailSheetUpdated = true;
                bool floorplanUpdated = true;         
                // Counters and outputs are reset here so that values from a previous property do
                // not carry over.
                this.floorplanSuffix = 1;
                this.detailSheetSuffix = 2;

                this.firmId = prop.FirmID;
                this.branchId = prop.BranchID;
                this.detailSheet = "";
                this.imagefilename1 = "";

                // Files take one of three routes: a UNC URL, a non-http URL read as a path
                // relative to the archive, or no URL, where SourceFile and Name drive the paths.
                // Rejected files get an empty Url and are dropped at the end.
                foreach (ExternalFileModel model in prop.FileList)
                {
                    if (!string.IsNullOrEmpty(model.Url))
                    {
                        // image has a full URL
                        model.Url = model.Url.Trim(); 
                        
                        if (model.Url.StartsWith(@"\\"))
                        {
                            // UNC Path, check if it is a path we trust
                            if(IsTrustedPath(model.Url))
                            {
                                // DecorateFileModel overwrites SourceFile with the archive folder
                                // joined to the file, so the original UNC path is saved and put
                                // back afterwards. CopyFiles then reads from the share.
                                string tmp = model.Url;
                                this.DecorateFileModel(prop, model, model.Url);
                                model.SourceFile = tmp;
                            }
                            else
                            {
                                model.Name = "";
                                TraceIt.Singleton.LogError("UNC path not trusted {0} ignoring file", model.Url);
                                model.Url = "";
                                continue; // move onto next model
                            }
                        }                    
                        else if (!model.Url.ToLower().StartsWith("http"))
                        {
                            // A relative path whose .. segments resolve outside the archive folder
                            // is rejected, and all its path fields are cleared.
                            if (!IsInArchiveFolder(model.Url))
                            {
                                TraceIt.Singleton.LogError("File path outside archive folder [{0}] ignoring file", model.Url);
                                model.SourceFile = "";
                                model.Name = "";
                                model.Url = "";
                                model.DestinationFile = "";
                                continue; // move onto next model
                            }
                            this.DecorateFileModel(prop, model, model.Url);                            
                        }
                        // if its http/https, we'll leave it alone
                    }
                    else
                    {
                        //check if the file is a malformed path and blank the data
                        if (!IsValidPath(model.SourceFile))
                        {
                            // Without a URL, SourceFile must be an absolute drive or UNC path as
                            // IsValidPath defines it; otherwise the file is cleared and skipped.
                            TraceIt.Singleton.LogError("Invalid filepath/filename Name [{0}] ignored", model.Name, model.Url);
                            model.SourceFile = "";
                            model.Name = "";
                            model.Url = "";
                            model.DestinationFile = "";
                            continue; // move onto next model
                        }
                        // User wants to be decorated
                        if (detailSheetUpdated && model.FileType == ExternalFileType.DetailSheet)
                        {
                            detailSheetUpdated = false;
                            // The first detail sheet gets a fixed name from the property ID, e.g.
                            // tp\5\2\DETAILS\9.pdf, whatever its own name. Its SourceFile stays as
                            // supplied, and DetailSheet becomes tp/5/2/DETAILS/9.DOC.
                            model.RelativePath = string.Format(@"{0}\{1}\{2}\DETAILS\{3}.pdf", ImageSubFolder, firmId, branchId, prop.PropertyID);
                            model.Url = this.BuildExternalUrl(model.RelativePath);
                            model.DestinationFile = string.Format(@"{0}\{1}", this.FDestinationFolder, model.RelativePath);
                            this.detailSheet = model.RelativePath.Replace("\\", "/").Replace(".pdf", ".DOC");
                        }
                        else if (floorplanUpdated && model.FileType == ExternalFileType.FloorPlan)
                        {
                            floorplanUpdated = false;
                            // The first floorplan gets tp\5\2\FLOORPLAN\9 plus the extension of
                            // Name, with no numeric suffix. Later floorplans go through
                            // DecorateFileModel and get _2, _3 and so on, because floorplanSuffix
                            // was not used here.
                            model.RelativePath = string.Format(@"{0}\{1}\{2}\FLOORPLAN\{3}{4}", ImageSubFolder, firmId, branchId, prop.PropertyID, GetExtension(model.Name));
                            model.Url = this.BuildExternalUrl(model.RelativePath);
                            model.DestinationFile = string.Format(@"{0}\{1}", this.FDestinationFolder, model.RelativePath);
                        }
                        else
                        {
                            // Other files use Name as a path relative to the archive folder, which
                            // must not resolve outside it. Second and later detail sheets and
                            // floorplans also land here.
                            if (!IsInArchiveFolder(model.Name))
                            {
                                TraceIt.Singleton.LogError("File path outside archive folder [{0}] ignoring file", model.Name);
                                model.SourceFile = "";
                                model.Name = "";
                                model.Url = "";
                                model.DestinationFile = "";
                                continue; // move onto next model
                            }
                            this.DecorateFileModel(prop, model, model.Name);
                        }
                    }

                    // Reached by every kept file, including http URLs, which keep whatever
                    // RelativePath they already had.
                    if (imageUpdated
                        && model.FileType == ExternalFileType.EstateAgentImage)
                    {
                        imageUpdated = false;
                        this.imagefilename1 = model.RelativePath.Replace("\\", "/");
                        string extension = GetExtension(this.imagefilename1);
                        if (!string.IsNullOrEmpty(extension) && extension.ToUpper() != ".JPG")
                        {
                            // Only the reported name changes: tp/5/2/ECIMAGE1/9.png becomes
                            // tp/5/2/ECIMAGE1/9.jpg, while the file itself keeps its extension in
                            // this class. An extension already .jpg in any case is left as is.
                            this.imagefilename1 = ExternalFileProcessor.ChangeFileExtension(this.imagefilename1, ".jpg");
                        }
                    }                    
                }
                // Removes the entries blanked above; an exception part-way through the loop goes
                // straight to the catch, so this step does not run.
                this.RemoveEmptyEntries(prop);

            }
            catch (Exception ex)
            {                
                TraceIt.Singleton.LogError("Exception decorating urls for {0}, {1}", prop.FeedPropertyID, ex);
            }
        }

        private bool IsInArchiveFolder(string file)
        {
            try
            {
                // The file is resolved against the archive's directory. It is accepted only if the
                // normalised full path still starts with that directory plus a trailing separator,
                // ignoring case. For example, "..\x.jpg" resolves to the parent folder and is
                // rejected. Any exception from path handling returns false.
                string folder = Path.GetDirectoryName(FArchiveFileName);
                string baseFolder = Path.GetFullPath(folder + "\\");
                string fullPath = Path.GetFullPath(folder + "\\" + file);
                return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsTrustedPath(string uncPath)
        {
            bool trusted = false;
            string fullPath;
            try
            {
                // A path that cannot be resolved counts as untrusted.
                fullPath = Path.GetFullPath(uncPath);
            }
            catch (Exception)
            {
                return false;
            }
            foreach (string path in this.trustedPaths)
            {
                // Both the raw text and its normalised form must start with the same trusted
                // prefix. A path like \\share\ok\..\other, which normalises to a location outside
                // \\share\ok, is refused. An empty trusted list trusts nothing.
                if (uncPath.ToLower().StartsWith(path.ToLower())
                    && fullPath.ToLower().StartsWith(path.ToLower()))
                {
                    trusted = true;
                    break;
                }
            }
            return trusted;
        }

        /// <summary>
        /// Function to check if the path is in a format that we will be able to copy or will error when copying
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsValidPath(string path)
        {
            // Matches a drive letter and colon, or a leading double backslash. That is followed by
            // either a single backslash or backslash-separated segments whose first character is
            // not a backslash and whose rest has none of / : * ? < > " |. C:\a\b.jpg matches;
            // b.jpg and C:/a do not.
            Regex r = new Regex("^(([a-zA-Z]\\:)|(\\\\))(\\\\{1}|((\\\\{1})[^\\\\]([^/:*?<>\"|]*))+)$");
            return r.IsMatch(path);
        }

        /// <param name="file">This is the source file part</param>
        private void DecorateFileModel(PropertyImportModel prop, ExternalFileModel model, string file)
        {
            // The model's own Index is used unless the type has a counter. Detail sheets and
            // floorplans take the next counter value instead, so two floorplans routed here get 1
            // and then 2.
            int index = model.Index;
            if (model.FileType == ExternalFileType.DetailSheet)
                index = this.detailSheetSuffix++;

            if (model.FileType == ExternalFileType.FloorPlan)
                index = this.floorplanSuffix++;

            // The stored name becomes the property ID plus the source extension: property 9 with
            // photo.JPG gives 9.JPG.
            model.RelativePath = this.BuildRelativeFilepath(model.FileType, index, string.Format("{0}{1}", prop.PropertyID, GetExtension(file)));
            // The file is joined to the archive directory without normalising, which is why the
            // UNC route restores its own SourceFile afterwards.
            model.SourceFile = (Path.GetDirectoryName(FArchiveFileName) + "\\" + file);
            model.Url = this.BuildExternalUrl(model.RelativePath);
            model.DestinationFile = string.Format(@"{0}\{1}", this.FDestinationFolder, model.RelativePath);
        }

        /// <summary>
        /// Builds tp\firm\branch\, then a type folder, then a name. ECIMAGE and VTOUR\ECIMAGE have
        /// no trailing backslash, so the one-based index joins the folder name: an agent image with
        /// index 0 gives tp\5\2\ECIMAGE1\9.jpg. A type not listed gets no type folder.
        /// </summary>
        private string BuildRelativeFilepath(ExternalFileType imageType, int imageIndex, string imageName)
        {
            StringBuilder path = new StringBuilder();
            path.AppendFormat("{0}\\{1}\\{2}\\", ImageSubFolder, this.firmId, this.branchId);
            switch (imageType)
            {
                case ExternalFileType.EstateAgentImage:
                    path.Append("ECIMAGE");
                    break;
                case ExternalFileType.FloorPlan:
                    path.Append("FLOORPLAN\\");
                    break;
                case ExternalFileType.Vtour:
                    path.Append("VTOUR\\ECIMAGE");
                    break;
                case ExternalFileType.DetailSheet:
                    path.Append("DETAILS\\");
                    break;
                case ExternalFileType.EpcFile:
                    path.Append("EPC\\");
                    break;
                case ExternalFileType.HipsFile:
                    path.Append("HIPS\\");
                    break;
            }

            switch (imageType)
            {
                // Floorplans stay in one folder and take _index+1 as a suffix: 9.gif with index 1
                // becomes FLOORPLAN\9_2.gif.
                case ExternalFileType.FloorPlan:
                    string ext = this.GetExtension(imageName);
                    string imageWithoutExtension = imageName.Substring(0, imageName.Length - ext.Length);
                    path.AppendFormat("{0}_{1}{2}", imageWithoutExtension, imageIndex+1, ext);
                    break;
                case ExternalFileType.DetailSheet:
                    // Detail sheets take the raw index and become .pdf: with index 2, 9.doc turns
                    // into DETAILS\9_2.pdf. A name with no dot is kept unchanged.
                    path.Append(ExternalFileProcessor.ChangeFileExtension(imageName, string.Format("_{0}.pdf", imageIndex)));
                    break;
                case ExternalFileType.EpcFile:
                    // EPC files go in a numbered subfolder with _copy before the extension: index
                    // 0 and 9.pdf give EPC\1\9_copy.pdf.
                    path.AppendFormat("{0}\\{1}", imageIndex+1, this.ChangeFilePath(imageName, "copy"));
                    break;
                default:
                    // Agent images, virtual tours, HIPS and unlisted types use index+1 as a
                    // subfolder: a HIPS file with index 0 gives HIPS\1\9.pdf.
                    path.AppendFormat("{0}\\{1}", imageIndex + 1, imageName);
                    break;
            }
           
            return path.ToString();
        }

        private void RemoveEmptyEntries(PropertyImportModel prop)
        {
            // Keeps, in their original order, only files with a non-empty Url, and assigns a new
            // list to FileList.
            List<ExternalFileModel> fileList = new List<ExternalFileModel>();
            foreach (ExternalFileModel model in prop.FileList)
            {
                if (!string.IsNullOrEmpty(model.Url))
                {
                    fileList.Add(model);
                }
            }
            prop.FileList = fileList;
        }

        /// <summary>
        /// URLs are kept except for the host prefix, which becomes the image server. Caption copies
        /// Name. SourceFile is cleared, so CopyFiles skips every one of these files.
        /// </summary>
        public void DecorateSolexFileUrls(PropertyImportModel prop)
        {
            try
            {
                foreach (ExternalFileModel model in prop.FileList)
                {
                    model.Caption = model.Name;
                    model.Url = model.Url.Replace("http://www4.feedhost.example", this.imageServer);
                    model.SourceFile = "";
                }
            }
            catch (Exception ex)
            {                
                TraceIt.Singleton.LogError("Exception decorating urls for {0}, {1}", prop.FeedPropertyID, ex);
            }
        }

        public void JoinFloorplans(PropertyImportModel prop)
        {            
            try
            {
                string newFileName, destination, url;
                List<ExternalFileModel> toJoin = new List<ExternalFileModel>();
                foreach (ExternalFileModel model in prop.FileList)
                {
                    // Candidates are floorplans whose RelativePath has an extension and whose
                    // SourceFile ends in .gif, .jpg or .png, ignoring case.
                    if (model.FileType == ExternalFileType.FloorPlan
                        && !string.IsNullOrEmpty(Path.GetExtension(model.RelativePath)))
                    {
                        switch (this.GetExtension(model.SourceFile).ToUpper())
                        {
                            case ".GIF":
                                toJoin.Add(model);
                                break;
                            case ".JPG":
                                toJoin.Add(model);
                                break;
                            case ".PNG":
                                toJoin.Add(model);
                                break;
                        }
                    }
                }

                if (toJoin.Count > 1)
                {
                    // The joined file's destination, source and URL come from the first candidate
                    // with its RelativePath extension swapped: source C:\arc\fp.jpg becomes
                    // C:\arc\fp_joined.gif, and a destination ending 9.jpg ends 9.gif.
                    string ext = this.GetExtension(toJoin[0].RelativePath);
                    // now join them
                    destination = toJoin[0].DestinationFile.Replace(ext, ".gif");
                    newFileName = toJoin[0].SourceFile.Replace(ext, "_joined.gif");
                    url = toJoin[0].Url.Replace(ext, ".gif");

                    List<string> path = new List<string>();
                    foreach (ExternalFileModel model in toJoin)
                    {
                        // Candidates whose source file is missing on disk are left out of the
                        // merge.
                        if (File.Exists(model.SourceFile))
                            path.Add(model.SourceFile);
                    }

                    // With fewer than two files on disk, nothing is merged and the list is only
                    // compacted.
                    if (path.Count < 2)
                    {
                        // nothing to join, so the floorplans stay as they are
                        RemoveEmptyEntries(prop);
                        return;
                    }

                    // The merged GIF is written to newFileName, next to the first source file.
                    ImageMerge.JoinImages(path, newFileName, ImageFormat.Gif, true);

                    bool first = true;

                    // blank out the floorplans that have been joined and insert the joined file in place of the first
                    ExternalFileModel joinedFile = new ExternalFileModel();
                    joinedFile.SourceFile = newFileName;
                    joinedFile.DestinationFile = destination;
                    joinedFile.Url = url;
                    joinedFile.FileType = ExternalFileType.FloorPlan;
                    int ind = 0, insertAt =0;
                    foreach (ExternalFileModel model in prop.FileList)
                    {
                        // Every floorplan in FileList is blanked here, including any that were not
                        // merged, such as a PDF floorplan. All of them are then removed by
                        // RemoveEmptyEntries.
                        if (model.FileType == ExternalFileType.FloorPlan)
                        {
                            if (first)
                            {
                                insertAt = ind;
                                first = false;
                            }

                            // DestinationFile gets _index+1 and Index is incremented. The suffixed
                            // Url is cleared on the next lines, so the entry is dropped.
                            model.DestinationFile = this.ChangeFilePath(model.DestinationFile, model.Index + 1);
                            model.Url = this.ChangeFilePath(model.Url, model.Index + 1);
                            model.Index = model.Index+1;
                            model.Name = "";
                            model.Url = "";
                        }
                        ind++;
                    }
                    // Inserting after the loop keeps the list unchanged while it is enumerated.
                    // The joined file takes the place of the first floorplan and keeps its Url, so
                    // it survives compaction.
                    prop.FileList.Insert(insertAt, joinedFile);
                }
                RemoveEmptyEntries(prop);
            }
            catch (Exception ex)
            {                
                TraceIt.Singleton.LogError("Exception joining floorplans for {0}, {1}", prop.FeedPropertyID, ex);
            }            
        }

        private string ChangeFilePath(string path, string value)
        {
            // Inserts _value before the last dot: a\9.pdf with "copy" gives a\9_copy.pdf. A path
            // with no dot is returned unchanged, and the last dot may sit in a folder name when
            // the file name has none.
            int posn = path.LastIndexOf(".");
            if (posn == -1)
                return path;

            return path.Insert(posn, string.Format("_{0}", value));            
        }

        private string ChangeFilePath(string path, int value)
        {
            return this.ChangeFilePath(path, value.ToString());
        }

        public static string ChangeFileExtension(string path, string newExtension)
        {
            // Replaces everything from the last dot with newExtension, which must bring its own
            // dot: x/9.png with ".jpg" gives x/9.jpg. A path with no dot is returned unchanged.
            int posn = path.LastIndexOf(".");
            if (posn == -1)
                return path;

            return path.Substring(0, posn) + newExtension;
        }

        public void CopyFiles(PropertyImportModel prop)
        {
            foreach (ExternalFileModel model in prop.FileList)
            {
                // Only files with both SourceFile and DestinationFile set are copied. If the
                // destination folder cannot be created, the file is skipped with no log entry
                // here.
                if (!string.IsNullOrEmpty(model.SourceFile) && !string.IsNullOrEmpty(model.DestinationFile))
                {
                    string fileDestination = model.DestinationFile;
                    string folderName = Path.GetDirectoryName(fileDestination);

                    if (Util.CreateDirectoryIfRequired(folderName))
                    {
                        try
                        {
                            if (File.Exists(model.SourceFile))
                            {
                                // An existing destination file is overwritten. A failure is logged
                                // for that file only, and the loop moves on to the next file.
                                File.Copy(model.SourceFile, fileDestination, true);
                                TraceIt.Singleton.LogVerbose("Copied file {0} to {1}", model.SourceFile, fileDestination);

                                // A source on a UNC share is deleted after a successful copy, so
                                // it is in effect moved. Sources on local paths stay where they
                                // are.
                                if (model.SourceFile.StartsWith(@"\\"))
                                {
                                    File.Delete(model.SourceFile);
                                    TraceIt.Singleton.LogVerbose("Deleted original file: {0}", model.SourceFile);
                                }
                            }
                            else
                                TraceIt.Singleton.LogVerbose("File not found [{0}]", model.SourceFile);
                        }
                        catch (Exception ex)
                        {                            
                            TraceIt.Singleton.LogError("Failed to copy file from {0} to {1}. Reason{2}", model.SourceFile, fileDestination, ex.Message);
                        }
                    }                    
                }
            }
        }
    }
}
