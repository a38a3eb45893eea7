/*
 * Drives the Webhard share pages over HTTP and checks the outcome directly in blob storage.
 * Container opens the blob container behind a share and creates it if needed, so a test can plant
 * or look up blobs. Post replays a page's hidden form state to press the upload or delete button.
 * The A share keeps its blobs under up/ in test-share-a and the R share under docs/ in
 * test-share-r, and new file names come from a fresh GUID so runs do not collide.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Service.Tests
{
    public class WebhardTests
    {
        /// <summary>
        /// The A share offers upload and delete, while the R share only lists files and serves
        /// downloads.
        /// </summary>
        private const string ShareA = "/Service/Webhard/a1111111-1111-1111-1111-111111111111";
        private const string ShareR = "/Service/Webhard/b2222222-2222-2222-2222-222222222222";
        /// <summary>
        /// One client is reused for all requests in a test, so a page and its postbacks come from
        /// the same visitor; a new Clients.Browser() stands for another visitor.
        /// </summary>
        private readonly HttpClient browser = Clients.Browser();

        // 공유의 컨테이너는 소유자 쪽에서 만들어 둔다 (Web.config 와 같은 Azurite 계정)
        private static CloudBlobContainer Container(string name)
        {
            // The first format argument carries both the account name and a BlobEndpoint setting,
            // which points the client at the local emulator instead of the default endpoint.
            CloudBlobContainer container = CloudStorageAccount.Parse(string.Format("DefaultEndpointsProtocol=http;AccountName={0};AccountKey={1}",
                "devstoreaccount1;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1",
                "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="))
                .CreateCloudBlobClient().GetContainerReference(name);
            // Creating the container on demand lets a test start from empty storage, and later
            // calls for the same name leave it unchanged.
            container.CreateIfNotExists();
            return container;
        }

        private string Post(string share, string page, string target, string fileName, string hidden)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // __VIEWSTATE and __EVENTVALIDATION are copied from the given page, so Post needs a
            // page already fetched from the same share.
            form.Add(new StringContent(Clients.Hidden(page, "__VIEWSTATE")), "__VIEWSTATE");
            form.Add(new StringContent(Clients.Hidden(page, "__EVENTVALIDATION")), "__EVENTVALIDATION");
            // Delete is raised through __EVENTTARGET; an upload leaves it empty and is signalled
            // by the btnUpload field instead.
            form.Add(new StringContent(target == "btnDelete" ? "btnDelete" : ""), "__EVENTTARGET");
            form.Add(new StringContent(hidden ?? ""), "hdnFileName");
            if (fileName != null)
            {
                form.Add(new StringContent("업로드"), "btnUpload");
                // The multipart file name is passed through unchanged, so it may carry a path or
                // markup.
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("내용 " + fileName)), "fileupload", fileName);
            }
            // Returns the page HTML after the postback whatever the status code, so callers check
            // its content.
            return browser.PostAsync(Clients.Host + share, form).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void Share_page_lists_the_files_as_download_links()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            Container("test-share-r").GetBlockBlobReference("docs/" + name).UploadText("문서");

            string page = browser.GetStringAsync(Clients.Host + ShareR).Result;
            Assert.Contains("<a href='" + ShareR + "/" + name + "'>" + name + "</a>", page);
            // An R share page has neither delete links nor a file input.
            Assert.DoesNotContain("fnDelete(\"" + name, page);
            Assert.DoesNotContain("type=\"file\"", page);
        }

        [Fact]
        public void Upload_and_delete_on_an_A_share_show_only_the_visitors_files()
        {
            Container("test-share-a").GetBlockBlobReference("up/other.txt").UploadText("남의 파일");
            string name = Guid.NewGuid().ToString("N") + ".txt";
            string page = browser.GetStringAsync(Clients.Host + ShareA).Result;
            Assert.Contains("type=\"file\"", page);
            // other.txt was planted outside this visitor's session, so it must not appear in this
            // visitor's list.
            Assert.DoesNotContain("other.txt", page);

            page = Post(ShareA, page, "btnUpload", name, null);
            Assert.Contains("fnDelete(\"" + name + "\")", page);
            Assert.Contains("alert('이미 존재하는 파일입니다. 삭제 및 이름변경 후 진행하십시오.');", Post(ShareA, page, "btnUpload", name, null));

            // 남이 올린 파일은 지울 수 없다
            Assert.Contains("alert('삭제 권한이 없습니다.');", Post(ShareA, page, "btnDelete", null, "other.txt"));
            Assert.True(Container("test-share-a").GetBlockBlobReference("up/other.txt").Exists());

            // 다른 방문자 (쿠키 없음) 에게는 보이지 않는다
            Assert.DoesNotContain(name, Clients.Browser().GetStringAsync(Clients.Host + ShareA).Result);

            page = Post(ShareA, page, "btnDelete", null, name);
            Assert.DoesNotContain("fnDelete(\"" + name, page);
            // The blob must be gone from storage, not only from the list.
            Assert.False(Container("test-share-a").GetBlockBlobReference("up/" + name).Exists());
        }

        [Fact]
        public void Upload_keeps_a_name_with_a_path_or_markup_in_the_share_and_the_page()
        {
            string guid = Guid.NewGuid().ToString("N");
            // The docs/ part of the uploaded name is dropped, and the blob lands directly under
            // up/.
            string page = Post(ShareA, browser.GetStringAsync(Clients.Host + ShareA).Result, "btnUpload", "docs/R&D it's " + guid + ".txt", null);
            Assert.True(Container("test-share-a").GetBlockBlobReference("up/R&D it's " + guid + ".txt").Exists());
            Assert.Contains(">R&amp;D it&#39;s " + guid + ".txt</a>&nbsp;<a href='#' onclick='fnDelete(\"R&amp;D it\\u0027s " + guid + ".txt\")'>", page);
        }

        [Fact]
        public void A_share_without_access_A_refuses_upload_and_delete()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            Container("test-share-r").GetBlockBlobReference("docs/" + name).UploadText("문서");
            string page = browser.GetStringAsync(Clients.Host + ShareR).Result;

            // 업로드 단추가 없는 페이지이므로 업로드 요청은 받아들여지지 않는다
            string upload = Guid.NewGuid().ToString("N") + ".txt";
            // The response is not checked; only the absent blob shows that the upload was refused.
            Post(ShareR, page, "btnUpload", upload, null);
            Assert.False(Container("test-share-r").GetBlockBlobReference("docs/" + upload).Exists());
            Assert.Contains("alert('삭제 권한이 없습니다.');", Post(ShareR, page, "btnDelete", null, name));
            Assert.True(Container("test-share-r").GetBlockBlobReference("docs/" + name).Exists());
        }

        [Fact]
        public void Download_gives_the_bytes_as_an_attachment_and_204_when_missing()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            Container("test-share-r").GetBlockBlobReference("docs/" + name).UploadText("내려받을 내용");

            HttpResponseMessage answer = browser.GetAsync(Clients.Host + ShareR + "/" + name).Result;
            Assert.Equal("attachment; filename=" + name, string.Join("", answer.Content.Headers.GetValues("Content-Disposition")));
            // A leading byte order mark is trimmed, so the check holds whether or not the body
            // starts with one.
            Assert.Equal("내려받을 내용", Encoding.UTF8.GetString(answer.Content.ReadAsByteArrayAsync().Result).TrimStart('\uFEFF'));

            // A missing file answers 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, browser.GetAsync(Clients.Host + ShareR + "/none.txt").Result.StatusCode);

            // 목록의 링크 그대로: 이름의 + 는 공백이 되지 않는다
            Container("test-share-r").GetBlockBlobReference("docs/C++ " + name).UploadText("C++");
            Assert.Equal(HttpStatusCode.OK, browser.GetAsync(Clients.Host + ShareR + "/C++%20" + name).Result.StatusCode);
        }
    }
}
