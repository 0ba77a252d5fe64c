/*
 * Syncs one local workbook with the server for a SyncItemRequest, in steps the caller runs in
 * order. InitSync checks the directory, file and folder id, and prepares ExcelInfo. IsSyncable
 * asks the server by MD5, folder and name whether the document exists or is already current, and
 * keeps that answer in _document. Sync uses _document to either create a new server document or
 * upload a new version, and FinalizeSync post-processes the workbook. Each step reports through
 * Status, Result, LastError, LastHttpStatusCode and ServerError instead of throwing.
 */
using DotNetUtils;
using WELRAREX;
using WELRAREX.Interfaces;
using WELRAREX.Models;
using DRCommon;
using RestSharp;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
namespace WELRAREX.Syncers
{
    public class DRSyncer : IFileSync
    {
        /// <summary>
        /// The OOXML spreadsheet content type, set on the uploaded file part whatever the file's
        /// extension.
        /// </summary>
        private static string MIME_TYPE_EXCEL = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public SyncItemRequest FileSyncRequest { set; get; }
        public IAppContext Context { set; get; }

        public SyncStatus Status { set; get; }

        public SyncResult Result { set; get; }

        public HttpStatusCode LastHttpStatusCode { set; get; }
        public string LastError { set; get; }
        /// <summary>
        /// Set by IsSyncable from the check response and by UploadAndCreateFilebox from the create
        /// response; ShouldSync treats 0 as no document on the server.
        /// </summary>
        public int DocumentId { private set; get; } //server filebox (like domain id) id to be created or updated
        private ExcelInfo _excelinf;
        /// <summary>
        /// The server's answer from IsSyncable. ShouldSync and UploadFile read it to choose between
        /// creating a document and adding a version.
        /// </summary>
        private CheckDocumentResponse _document;
        /// <summary>
        /// Parsed in PostMultiParamGeneric's finally block from the last upload response body,
        /// whether or not the upload succeeded.
        /// </summary>
        private ServerError _serverError;
        public ServerError ServerError => _serverError;
        /// <summary>
        /// Must run first, because it creates the _excelinf that every later step uses. The
        /// directory is checked before the file so that an unavailable drive reports DriveNotOnline
        /// rather than FileNotFound. Status stays InitSyncStarted on every path, and an exception
        /// returns false with Result and LastError unchanged.
        /// </summary>
        public bool InitSync()
        {
            _excelinf = new ExcelInfo(Context);
            try
            {
                Status = SyncStatus.InitSyncStarted;
                if (!Directory.Exists(this.FileSyncRequest.DirectoryName))// we Do it again maybe configuration of the drive has changed
                {
                    LastError = "Directory does not exists " + this.FileSyncRequest.DirectoryName + " on a disk for the file " + this.FileSyncRequest.FileNameOnly;
                    LogHelper.Error(LastError);
                    Result = SyncResult.DriveNotOnline;
                    return false;
                }
                if (!File.Exists(this.FileSyncRequest.FilePath))
                {
                    LastError = "File does not exists " + this.FileSyncRequest.FilePath + " on a disk.";
                    LogHelper.Error(LastError);
                    Result = SyncResult.FileNotFound;
                    return false;
                }
                //this should not occur
                if (string.IsNullOrWhiteSpace(FileSyncRequest.SyncFileConfig.FolderID))
                {
                    LastError = "FolderID for " + this.FileSyncRequest.FilePath + " is NULL.";
                    LogHelper.Error(LastError);
                    Result = SyncResult.MissingFolderId;
                    return false;
                }
                if (!_excelinf.Init(FileSyncRequest.FilePath, FileSyncRequest.FileNameOnly, Context.ExcelDataProvidersObject))
                {
                    LastError = "Error processing " + this.FileSyncRequest.FilePath + " Fail.";
                    LogHelper.Error(LastError);
                    Result = SyncResult.FailOrCancel;
                    return false;
                }

                return true;
            }

            catch (Exception e)
            {
                e.LogExceptionError("InitSync");
            }
            return false;

        }
        /// <summary>
        /// Returns true only when the server sent a body that parses into a document not marked
        /// NotModified.
        /// </summary>
        public bool IsSyncable()
        {
            Status = SyncStatus.DocumentStatusCheckStarted;
            string url = Context.Urls.SyncTestFile(_excelinf.MD5, FileSyncRequest.SyncFileConfig.FolderID, _excelinf.OrigFileNameOnly);
            var request = new RestRequest(url, Method.GET);
            LogHelper.Info("Querying " + _excelinf.OrigFileFullPath);
            IRestResponse response = Context.RestClient.Execute(request);
            LastHttpStatusCode = response.StatusCode;            
            try
            {
                _document = null;
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    // The body is HTML-decoded before it is parsed as JSON.
                    _document = WebUtility.HtmlDecode(response.Content).DeserializeJSON<CheckDocumentResponse>();
                }
                // The status inside the body is checked before the HTTP status, so a 304 in the
                // body counts as AlreadySynced even on a 404 reply.
                if (_document != null && _document.status == (int)HttpStatusCode.NotModified)
                {
                    Result = SyncResult.AlreadySynced;
                    Status = SyncStatus.Completed;
                    return false;
                }
                if (response.StatusCode == HttpStatusCode.NotFound) //404
                {
                    Result = SyncResult.URLNotFound;
                    return false;
                }
                // An empty body gives FailOrCancel, while a non-empty body that did not parse
                // gives PermissionDenied.
                if (string.IsNullOrWhiteSpace(response.Content))
                {
                    LogHelper.Info(string.Format("Querying Failed {0}, {1}, {2}", response.StatusCode, _excelinf.FilePath, _excelinf.OrigFileFullPath));
                    Result = SyncResult.FailOrCancel;
                    LastError = response.Content;
                    return false;
                }
                if (_document == null)
                {
                    LogHelper.Info(string.Format("Querying Failed {0}, NoPermission {1}, {2}", response.StatusCode, _excelinf.FilePath, _excelinf.OrigFileFullPath));
                    Result = SyncResult.PermissionDenied;
                    LastError = response.Content;
                    return false;
                }

                Status = SyncStatus.DocumentStatusCheckSuccess;
            }
            finally
            {
                // Sits in finally so DocumentId is refreshed on every path through the try,
                // including the early returns; it is 0 when there is no document.
                DocumentId = _document?.document_id ?? 0;
            }

            return true;

        }
        /// <summary>
        /// Returns false only when an upload was attempted and failed; skipping the upload is
        /// reported as Success.
        /// </summary>
        public bool Sync()
        {
            bool ret = true;
            if (ShouldSync())
            {
                Status = SyncStatus.SyncStarted;
                //success
                if (UploadFile())
                {
                    Result = SyncResult.Success;
                    Status = SyncStatus.SyncEnded;

                }
                else
                {
                    Result = SyncResult.FailOrCancel;
                    Status = SyncStatus.SyncEnded;
                    ret = false;
                }
            }
            else
            {
                Result = SyncResult.Success;//as we are good with the server
                Status = SyncStatus.Completed;
            }

            return ret;
        }

        /// <summary>
        /// With AutoSync on, the file is always uploaded, either as a new document or as a new
        /// version. With it off, only existing server documents get a new version: document_id 0 or
        /// no _document gives false, and document_id 42 gives true.
        /// </summary>
        private bool ShouldSync()
        {

            if (FileSyncRequest.SyncFileConfig.AutoSync)//if sync enabled for the file
            {
                return true;//should sync the file
            }
            else//auto sync not enabled
            {
                if (_document != null)
                {
                    if (_document.document_id == 0)//if upload new
                    {
                        return false;
                    }
                    else //exists on the server, and was changed upload the new version 
                    {
                        return true; //UploadFile
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Always returns true; needs InitSync to have created _excelinf.
        /// </summary>
        public bool FinalizeSync()
        {
            _excelinf.PostProcess();
            return true;
        }

        /// <summary>
        /// Creates a new server document from the file. The location_based, auto_save and auto_sync
        /// flags are fixed values, and drive, inode, parent inode and directory creation time
        /// describe the local folder.
        /// </summary>
        private bool UploadAndCreateFilebox()
        {
            LogHelper.Info("UploadAndCreateFilebox " + _excelinf.OrigFileFullPath);
            string fileNameWithoutExtention = Path.GetFileNameWithoutExtension(_excelinf.OrigFileFullPath);

            MultipartFormDataContent content = new MultipartFormDataContent(){
            RestUtils.AddContentDispositionParam("application/json", "Accept"),
            RestUtils.AddContentDispositionParam("application/json", "Content-Type"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.FolderID, "location_uuid"),
            RestUtils.AddContentDispositionParam(Path.GetExtension(_excelinf.OrigFileFullPath), "file_format"),
            RestUtils.AddContentDispositionParam("True", "location_based"),
            RestUtils.AddContentDispositionParam("False", "auto_save"),
            RestUtils.AddContentDispositionParam("True", "auto_sync"),
            RestUtils.AddContentDispositionParam(Context.MachineKey, "machine_id"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.Drive, "drive"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.INode, "inode"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.ParentINode, "parent_inode"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.DirCreatedAt.ToString(), "dir_created_timestamp")};
            // Success requires GetSafeDocumentId to return more than 0; that value is also stored
            // in DocumentId.
            return PostMultiParamGeneric(Context.Urls.CreateFileBox(_excelinf.OrigFileNameOnly, FileSyncRequest.DirectoryName, fileNameWithoutExtention, fileNameWithoutExtention), content,
                (string stringContent) =>{
                    var documentObj = stringContent.DeserializeJSON<CreateDocumentResponse>();
                    DocumentId = CreateDocumentResponse.GetSafeDocumentId(documentObj);
                    return DocumentId > 0;//should be non-zero
                });
        }
        /// <summary>
        /// Posts the form plus the file to url with a fresh HttpClient and lets parseResultCB
        /// decide success from the response body; every outcome is recorded in the finally block.
        /// </summary>
        private bool PostMultiParamGeneric(string url, MultipartFormDataContent content, GenericFileUploadResult parseResultCB)
        {
            string stringContent = "";
            bool result = false;
            try
            {
                _serverError = null;
                // Reset to OK so that a failure before any response, such as a missing file,
                // leaves OK rather than an older status.
                LastHttpStatusCode = HttpStatusCode.OK;
                var serverUri = new Uri(Context.Urls.ServerUrl);
                // A fresh cookie container filled from Context's cookies; cookies set by this
                // response are not written back to Context here.
                CookieContainer cookieContainer = new CookieContainer();
                using (var handler = new HttpClientHandler { UseCookies = true, CookieContainer = cookieContainer })
                {
                    var drwebProxy = Context.GetProxy();
                    // A proxy is used only when GetProxy returns one.
                    handler.UseProxy = drwebProxy != null;
                    handler.Proxy = drwebProxy;

                    using (var httpClient = new HttpClient(handler) { BaseAddress = serverUri })
                    {
                        httpClient.DefaultRequestHeaders.Authorization = Context.AuthenticationHeaderValue;
                        httpClient.DefaultRequestHeaders.Referrer = serverUri;
                        // Lets the upload run up to 30 minutes before HttpClient cancels it; the
                        // cancellation exception is caught below.
                        httpClient.Timeout = new TimeSpan(0, 30, 0);

                        cookieContainer.Add(Context.GetCookieCollection());
                        // FileShare.ReadWrite lets the file be read while another process has it
                        // open for writing.
                        using (FileStream stream = new FileStream(_excelinf.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var fileContent = new StreamContent(stream);
                            if (!string.IsNullOrWhiteSpace(Context.ConfigSettings.CsrfToken))
                            {
                                // The CSRF header is added to the multipart content's headers, and
                                // only when a token is configured.
                                content.Headers.Add("X-CSRFToken", Context.ConfigSettings.CsrfToken);
                            }
                            fileContent.Headers.Add("Content-Type", MIME_TYPE_EXCEL);

                            content.Add(fileContent, "file", _excelinf.OrigFileNameOnly);
                            // Blocks on .Result until the response arrives.
                            var response = httpClient.PostAsync(url, content).Result;
                            LastHttpStatusCode = response.StatusCode;
                            if (response.Content != null)
                            {
                                stringContent = response.Content.ReadAsStringAsync().Result;
                            }
                            // A non-2xx reply returns false without calling the callback, and the
                            // body is kept for LastError.
                            if (!response.IsSuccessStatusCode)
                            {
                                LogHelper.Error($"Upload Failed -> statusCode={response.StatusCode}, content={stringContent},  file={_excelinf.FilePath}, cache={_excelinf.OrigFileNameOnly}");
                                return result;
                            }
                            LogHelper.Debug($"After Upload, Before JSON. Complete success={ response.IsSuccessStatusCode}, statusCode={ response.StatusCode}, json={stringContent}, file={_excelinf.OrigFileNameOnly }");

                            // For example, a 200 reply whose body yields a document id of 0 still
                            // counts as a failed upload.
                            if (!parseResultCB(stringContent))
                            {
                                result = false;
                                LogHelper.Error($"Upload Failed -> Response without required parts success={ response.IsSuccessStatusCode}, statusCode={ response.StatusCode}, file={ _excelinf.OrigFileNameOnly }");
                                return result;
                            }
                            LogHelper.Info($"Upload Complete success={ response.IsSuccessStatusCode}, statusCode={ response.StatusCode}, file={ _excelinf.OrigFileNameOnly }");
                            result = response.IsSuccessStatusCode;

                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                stringContent = e.Message;
                e.LogExceptionError("Error in upload file " + this._excelinf.OrigFileNameOnly);
            }
            finally
            {
                // Runs after every return above. LastError becomes null on success and otherwise
                // the response body or the exception message, and ServerError is parsed from the
                // same text.
                LastError = result ? null : stringContent;
                _serverError = ServerError.TryLoadFromJson(stringContent);
            }
            return result;

        }
        /// <summary>
        /// Creates a new document when _document is null or has id 0, and otherwise uploads a new
        /// version; a version upload succeeds only when the reply has document_version_id above 0.
        /// </summary>
        private bool UploadFile()
        {
            LogHelper.Info("Uploading " + this._excelinf.OrigFileFullPath);
            if (_document == null || _document.document_id == 0)//create filebox only if new file + new version if new is not zero
            {
                return UploadAndCreateFilebox();
            }

            string url = Context.Urls.UploadFileToDocument(_excelinf.OrigFileNameOnly);

            MultipartFormDataContent content = new MultipartFormDataContent() {
            RestUtils.AddContentDispositionParam("application/json", "Accept"),
            RestUtils.AddContentDispositionParam("application/json", "Content-Type"),
            RestUtils.AddContentDispositionParam(_excelinf.OrigFileNameOnly, "name"),
            RestUtils.AddContentDispositionParam(FileSyncRequest.SyncFileConfig.FolderID, "location_uuid")};
            return PostMultiParamGeneric(url, content,
                 (string stringContent) =>{
                     var documentObj =  stringContent.DeserializeJSON<DocumentUploadResponse>();
                     if (documentObj == null)
                     {
                         return false;
                     }
                     return documentObj.document_version_id > 0;
                 } );
            

        }
    }
}
