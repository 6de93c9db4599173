/*
 * Implements two request paths. HttpRequestHandler is a server that, while capturing is on,
 * buffers each incoming connection's data and hands the path of a complete "GET " request to
 * OAuthAuthorizer.HandleIncomingRequest. DeferredWriteBuffer queues connection-id/request pairs
 * under a shared lock and replays them to the same HandleIncomingRequest when flushed.
 * AwsRequestSigner sends HTTP requests to AWS-style endpoints, signing them with either Signature
 * Version 2 query parameters or Signature Version 4 headers, and parses the response body as JSON
 * or XML for values and error details. Send is the main entry point: it chooses between a
 * body-bearing V4 request, a V4 or V2 signed GET, or an unsigned dispatch, and always returns the
 * response body as text.
 */
using System;

namespace Asn1Codec
{
	internal sealed class HttpRequestHandler : SecureServer{
	
		/// <summary>
		/// The owner passed to the constructor; it receives each captured request path and drives
		/// the wait loop in Drain.
		/// </summary>
		private OAuthAuthorizer authorizer = null;
		/// <summary>
		/// Gates OnDataReceived: while false, incoming data is ignored and nothing is buffered.
		/// </summary>
		private bool capturing = false;
		/// <summary>
		/// Accumulates the chunks of one request until OnDataReceived sees complete set; it is
		/// cleared after each complete request.
		/// </summary>
		private DistinguishedNameReader requestBuffer = new DistinguishedNameReader();
	
		public HttpRequestHandler(OAuthAuthorizer owner, object context) : base(owner, context) {
			this.authorizer = owner;
			OH(true);
			gT(65536);
		}
	
		/// <summary>
		/// Toggles capture only; it does not start or stop listening. Drain also clears this flag.
		/// </summary>
		public void SetCapturing(bool value) {
			capturing = value;
		}
	
		/// <summary>
		/// Returns the capture flag.
		/// </summary>
		public bool GetHostKey() {
			return capturing;
		}
	
		/// <summary>
		/// Drain runs first, so a running listener is stopped and capture is off before the new
		/// start. The host is passed to rf only when TextUtil.ky rejects it. Capture stays off
		/// until SetCapturing(true) is called.
		/// </summary>
		public void Start(string host, int port) {
			Drain();
			rT();
			if (!TextUtil.ky(host))
				rf(host);
			this.SetSecureMode(true);
			Start(true);
			gK(true);
		}
	
		/// <summary>
		/// Turns capture off, then loops until yx() reports true, calling the authorizer's b() and
		/// PropagateTimeout(20) on each pass, and only then calls Start(false).
		/// </summary>
		public void Drain() {
			capturing = false;
			gK(false);
			t(false, false);
			while(!yx()) {
				((ITransport)this.authorizer).b();
				PropagateTimeout(20);
			}
			Start(false);
		}
	
		/// <summary>
		/// Chunks are ignored while capturing is off or when they are empty. Otherwise they are
		/// appended, and nothing more happens until a chunk arrives with complete set. Then, if the
		/// buffer starts with "GET ", the text from offset 4 up to the index returned by t(" ") is
		/// passed to HandleIncomingRequest with the connection id.
		/// </summary>
		protected internal override void OnDataReceived(string connectionId, byte[] data, bool complete) {
			bool check = !capturing || !(data.Length > 0);
			if (!check) {
				requestBuffer.X(data);
				check = complete;
				if (!check)
					return;
				check = !requestBuffer.e("GET ");
				if (!check) {
					// L(start, end) keeps only that range, which drops the "GET " prefix and the
					// text that follows the path.
					requestBuffer.L(4, requestBuffer.t(" "));
					this.authorizer.HandleIncomingRequest(connectionId,requestBuffer.G());
				}
				// Runs for every complete request, GET or not, so the next request starts with an
				// empty buffer.
				requestBuffer.L();
			}
		}
	
		/// <summary>
		/// Always reports capacity, so connections are never refused on that ground.
		/// </summary>
		protected internal override bool HasCapacity() {
			return true;
		}
	
		/// <summary>
		/// Accepts every connection unconditionally by setting the single out flag.
		/// </summary>
		protected internal override void OnAuthenticate(string address, int port, bool[] accept) {
			accept[0] = true;
		}
	}
}
namespace Asn1Codec
{
	
	/// <summary>
	/// Queues connection-id/request pairs so they can be replayed to
	/// OAuthAuthorizer.HandleIncomingRequest later, from whichever thread calls Flush.
	/// </summary>
	internal sealed class DeferredWriteBuffer{
	
		/// <summary>
		/// Receives every replayed request during Flush.
		/// </summary>
		private OAuthAuthorizer owner = null;
		/// <summary>
		/// Shared lock object. Enqueue and Flush both take it, and Flush pulses it so threads
		/// waiting on it wake up.
		/// </summary>
		private object syncRoot = null;
		/// <summary>
		/// 0 means nothing is queued and 1 means at least one pair is queued. Flush resets it to 0
		/// on entry.
		/// </summary>
		private int state = 0;
	
		/// <summary>
		/// Parallel to requests: the entry at index i of one list pairs with the entry at index i
		/// of the other.
		/// </summary>
		private ObjectList connectionIds = new ObjectList();
		private ObjectList requests = new ObjectList();
	
		internal DeferredWriteBuffer(OAuthAuthorizer owner, object syncRoot) {
			this.owner = owner;
			this.syncRoot = syncRoot;
		}
	
		/// <summary>
		/// Takes the lock, reads the state and resets it to 0. Only when the state was 1 does it
		/// replay every queued pair in order and clear both lists. It pulses the lock object in
		/// every case, so waiters wake even when the queue was empty. HandleIncomingRequest runs
		/// while the lock is held.
		/// </summary>
		internal void Flush() {
			int current;
			int index;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncRoot);
			try {
				current = state;
				state = 0;
				int pending = current;
				if (pending != 1) {}
				else {
					index = 0;
					for (; index < requests.Y(); index++) {
						owner.HandleIncomingRequest(this.connectionIds.e(index).ToString(),requests.e(index).ToString());
					}
					requests.Clear();
					this.connectionIds.Clear();
				}
				NetworkHelper.PulseMonitor(syncRoot);
			} finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}
	
		/// <summary>
		/// True when no Enqueue has happened since the last Flush.
		/// </summary>
		internal bool IsEmpty() {
			return state == 0;
		}
	
		/// <summary>
		/// Adds the pair under the lock and marks the buffer as pending, so the next Flush replays
		/// it.
		/// </summary>
		internal void Enqueue(string connectionId, string request) {
			lock (syncRoot) {
				this.connectionIds.Add(connectionId);
				requests.Add(request);
				state = 1;
			}
		}
	}
}
namespace Asn1Codec
{
	
	/// <summary>
	/// Builds, signs and sends AWS-style HTTP requests through the inherited transport, then parses
	/// the response body. The body goes to xmlReader when the response is JSON and to jsonReader
	/// when it is XML, so the field names are the reverse of the parsers' types.
	/// </summary>
	internal class AwsRequestSigner : ITransport{
	
		/// <summary>
		/// An XmlTokenizer. It is fed the response body when the Content-Type matches "/xml".
		/// </summary>
		protected internal XmlTokenizer jsonReader;
		/// <summary>
		/// A JsonStreamParser. It is fed the response body when the Content-Type matches "/json".
		/// </summary>
		protected internal JsonStreamParser xmlReader;
		private bool closed;
		/// <summary>
		/// Set from the response Content-Type in SendRequestTo. ResolveValue uses it to pick the
		/// parser.
		/// </summary>
		private bool jsonResponse;
		/// <summary>
		/// When false, Send refuses bodies and sends URLs without signing them.
		/// </summary>
		protected internal bool SignCustomRequest = true;
		private bool useHttps;
	
		private DistinguishedNameReader accessKeyId = new DistinguishedNameReader();
		private DistinguishedNameReader secretKey = new DistinguishedNameReader();
		private DistinguishedNameReader apiVersion = new DistinguishedNameReader();
		private DistinguishedNameReader url = new DistinguishedNameReader();
		private DistinguishedNameReader errorCodePath = new DistinguishedNameReader();
		private DistinguishedNameReader errorMessagePath = new DistinguishedNameReader();
		protected internal DistinguishedNameReader httpMethod = new DistinguishedNameReader();
	
		protected internal DistinguishedNameReader signatureVersion = new DistinguishedNameReader();
		/// <summary>
		/// Comma-separated names of query parameters that SendQuery writes without "=value".
		/// </summary>
		private DistinguishedNameReader nameOnlyQueryParams = new DistinguishedNameReader();
		/// <summary>
		/// Collects the Signature Version 2 query parameters. It also provides the HMAC primitive
		/// used by ComputeHmacStep.
		/// </summary>
		protected internal AwsUtilities queryParams = new AwsUtilities();
	
		private ClientContext clientContext = null;
		private DistinguishedNameReader serviceName = new DistinguishedNameReader();
		private DistinguishedNameReader region = new DistinguishedNameReader();
		private DistinguishedNameReader resourcePath = new DistinguishedNameReader();
		private DistinguishedNameReader requestMethod = new DistinguishedNameReader();
	
		/// <summary>
		/// headerNames and headerValues are parallel lists holding the headers to sign.
		/// WriteHeaders writes them onto the request.
		/// </summary>
		private ItemListWrapper headerNames = new ItemListWrapper();
		private ItemListWrapper headerValues = new ItemListWrapper();
		/// <summary>
		/// paramNames and paramValues are parallel lists holding the query parameters used for
		/// Signature Version 4 and SendQuery.
		/// </summary>
		private ItemListWrapper paramNames = new ItemListWrapper();
		private ItemListWrapper paramValues = new ItemListWrapper();
	
		private DistinguishedNameReader extra = new DistinguishedNameReader();
	
		public AwsRequestSigner(object owner, object context) : base(owner, context) {
			if (clientContext != null) {
				clientContext = (ClientContext)owner;
			}
	
			// Both parsers receive this instance as their second argument. They are re-prepared
			// before every request in InitializeRequest and SendRequestTo.
			jsonReader = new XmlTokenizer(null,this);
			xmlReader = new JsonStreamParser(null,this);
	
			SignCustomRequest = true;
			closed = false;
			jsonResponse = false;
			useHttps = true;
		}
	
		protected internal string GetUrl() {
			return url.G();
		}
	
		protected internal string GetApiVersion() {
			return apiVersion.G();
		}
	
		public string GetAccessKeyId() {
			return accessKeyId.G();
		}
	
		public string GetSecretKey() {
			return secretKey.G();
		}
	
		protected internal int IndexOfApiVersion(string value) {
			return apiVersion.W(value);
		}
	
		protected internal int IndexOfUrl(string value) {
			return url.W(value);
		}
	
		protected internal int IndexOfErrorCode(string value) {
			return errorCodePath.W(value);
		}
	
		protected internal int IndexOfErrorMessage(string value) {
			return errorMessagePath.W(value);
		}
	
		/// <summary>
		/// Stores the value through W and then calls v(). The return value is always 0.
		/// </summary>
		public int AppendSecretKey(string value) {
			int result = 0;
			secretKey.W(value);
			secretKey.v();
			return result;
		}
	
		public int AppendAccessKeyId(string value) {
			int result = 0;
			accessKeyId.W(value);
			accessKeyId.v();
			return result;
		}
	
		/// <summary>
		/// Resets queryParams through b(), adds the four fixed Signature Version 2 parameters
		/// (access key, API version, version "2", HmacSHA1), then calls c() and passes the secret
		/// key to G. The return value is always 0.
		/// </summary>
		protected internal int BuildSignedQuery() {
			int result = 0;
			queryParams.b();
	
			queryParams.U("AWSAccessKeyId",accessKeyId.G());
			queryParams.U("Version",apiVersion.G());
			queryParams.U("SignatureVersion","2");
			queryParams.U("SignatureMethod","HmacSHA1");
	
			queryParams.c();
	
			queryParams.G(GetSecretKey());
	
			return result;
		}
	
		/// <summary>
		/// Resets the transport for a fresh GET with a 64000 limit, then re-prepares both parsers
		/// with DOM building on so they can be fed a new body.
		/// </summary>
		protected internal int InitializeRequest() {
			KM("");
	
			@is(0L);
			Ls(64000);
			ig(1);
			iV("GET");
	
			this.q();
	
			jsonReader.CloseInput();
			jsonReader.SetBuildDom(true);
			xmlReader.IsPollingEnabled();
			xmlReader.SetBuildDom(true);
			return 0;
		}
	
		/// <summary>
		/// Appends the value to output through c, using a table indexed by character code that
		/// marks which characters are passed through unchanged.
		/// </summary>
		protected internal void AppendEncodedValue(string value, DistinguishedNameReader output){
			bool[] unreserved = {false, false, false, false, false, false, false, false, false, false, false, false, false, true, true, false, true, true, true, true, true, true, true, true, true, true, false, false, false, false, false, false, false, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, false, false, false, false, true, false, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, false, false, false, true, false, false};
			output.c(value,unreserved,"");
		}
	
		public override void Close() {
			closed = true;
			base.Close();
		}
	
	
	
		/// <summary>
		/// Does nothing when the value is empty. Otherwise it writes "&amp;" when output already
		/// holds text, then name=encoded value. For example, output "a=1" with name "b" becomes
		/// "a=1&amp;b=" followed by the encoded value.
		/// </summary>
		protected internal void AppendQueryParam(string name, string value, DistinguishedNameReader output){
			bool check = !(((SecurityProviderBase)this).GetLength(value) == 0);
			if (!check) {}
			else {
				check = output.X() <= 0;
				if (!check) {
					output.N("&");
				}
				check = ((SecurityProviderBase)this).GetLength(name) <= 0;
				if (!check) {
					output.N(name);
					output.q('=');
					AppendEncodedValue(value,output);
				}
			}
		}
	
		/// <summary>
		/// Fills a fresh buffer through AwsUtilities.h and appends it as the "Timestamp" parameter.
		/// </summary>
		protected internal void AppendTimestamp(DistinguishedNameReader output){
			DistinguishedNameReader timestamp = new DistinguishedNameReader();
			AwsUtilities.h(timestamp);
			this.AppendQueryParam("Timestamp",timestamp.G(),output);
		}
	
		/// <summary>
		/// Clears output and fills it with the value at path, or leaves it empty when the path is
		/// absent. A JSON value of "null" becomes empty, and surrounding quotes are stripped, so
		/// "\"abc\"" becomes abc. XML node content is used as returned.
		/// </summary>
		protected internal void ResolveValue(string path, DistinguishedNameReader output){
			output.L();
	
			bool check = !jsonResponse;
			if (!check) {
				check = !xmlReader.HasPath(path);
				if (!check) {
					xmlReader.RequirePath(path);
					output.W(xmlReader.GetCurrentValue());
					check = !output.M("null");
					if (!check) {
						output.L();
					}
					check = !output.e("\"") || !output.s("\"");
					if (!check) {
						// L(1, length - 1) keeps everything between the first and last character.
						output.L(1,output.X() - 1);
					}
				}
			} else {
				check = !jsonReader.ContainsPath(path);
				if (!check) {
					jsonReader.ValidateXPath(path);
					output.W(jsonReader.GetCurrentNodeContent());
				}
			}
		}
	
		/// <summary>
		/// Builds a 1-based XPath-style index from a 0-based one. For example, listPath
		/// "Items/Item", index 0 and field "Name" resolve "Items/Item[1]/Name".
		/// </summary>
		protected internal void ResolveListItem(string listPath, int index, string field, DistinguishedNameReader output){
			DistinguishedNameReader path = new DistinguishedNameReader();
	
			index++;
	
			path.W(listPath);
			path.N("[");
			path.p(index);
			path.N("]/");
			path.N(field);
			ResolveValue(path.G(),output);
		}
	
		/// <summary>
		/// A signed GET to url with a full request reset, which is the last step of SendSignedV2.
		/// </summary>
		protected internal int GetRequest() {
			return this.Invoke("GET",true,true);
		}
	
		protected internal int Invoke(string method, bool initialize, bool signQuery) {
			return SendRequestTo(method,initialize,signQuery,null);
		}
	
		/// <summary>
		/// Sends to target when target is non-empty and to url otherwise, optionally after
		/// InitializeRequest and with the signed query appended after "?". The response body is
		/// then parsed by Content-Type. Methods other than GET, POST, PUT, MOVE, DELETE and HEAD
		/// send nothing. On an ErrorCodeException the body is searched for an error code and
		/// message, and a new 601 error carrying "code:message" is thrown, or the original
		/// exception is rethrown when neither is found.
		/// </summary>
		protected internal int SendRequestTo(string method, bool initialize, bool signQuery, string target) {
			int result = 0;
	
			// Reset first, so a value left over from an earlier response cannot choose the parser
			// for this one.
			jsonResponse = false;
	
			DistinguishedNameReader requestUrl;
			DistinguishedNameReader methodName;
			DistinguishedNameReader responseText;
			DistinguishedNameReader errorText;
			DistinguishedNameReader value;
	
			bool check = !initialize;
			if (!check) {
				InitializeRequest();
			}
	
			// Prepares both parsers again because the caller may have skipped InitializeRequest.
			xmlReader.IsPollingEnabled();
			xmlReader.SetBuildDom(true);
			jsonReader.CloseInput();
			jsonReader.SetBuildDom(true);
	
			try {
				requestUrl = new DistinguishedNameReader();
				requestUrl.N(!(target == null || ((SecurityProviderBase)this).GetLength(target) <= 0) ? target : url.G());
	
				check = !signQuery;
				if (!check) {
					requestUrl.N("?");
					// queryParams.s appends the signed query for this method and URL after the "?"
					// just written.
					queryParams.s(url.G(),requestUrl,method);
				}
	
				methodName = new DistinguishedNameReader();
				methodName.W(method);
				check = !methodName.M("GET");
				if (!check)
					((ITransport)this).R(requestUrl.G());
				else {
					check = !methodName.M("POST");
					if (!check)
						((ITransport)this).Y(requestUrl.G());
					else {
						check = !methodName.M("PUT");
						if (!check)
							this.s(requestUrl.G());
						else {
							// MOVE uses the same transport call s as PUT.
							check = !methodName.M("MOVE");
							if (!check)
								this.s(requestUrl.G());
							else {
								check = !methodName.M("DELETE");
								if (!check)
									((ITransport)this).e(requestUrl.G());
								else {
									check = !methodName.M("HEAD");
									if (!check)
										this.l(requestUrl.G());
								}
							}
						}
					}
				}
			} catch(ErrorCodeException ex) {
				// The response body of the failed request is the only source of the error details.
				responseText = new DistinguishedNameReader();
				errorText = new DistinguishedNameReader();
				responseText.a(bv());
				check = responseText.X() == 0;
				if (!check) {
					jsonResponse = this.IsJsonResponse();
					check = !jsonResponse;
					if (!check) {
						xmlReader.FeedText(responseText.G());
						value = new DistinguishedNameReader();
						// Reads both error paths through ResolveValue. The ":" is added only when
						// a code was found, so a message alone is reported without a prefix.
						ResolveValue(errorCodePath.G(),value);
						check = value.X() <= 0;
						if (!check) {
							errorText.W(value.G());
							errorText.q(':');
						}
						value.L();
						ResolveValue(errorMessagePath.G(),value);
						errorText.N(value.G());
					} else {
						check = !this.IsXmlResponse();
						if (!check) {
							jsonReader.ApplyConfigString(responseText.G());
							check = !jsonReader.ContainsPath(errorCodePath.G());
							if (!check) {
								jsonReader.ValidateXPath(errorCodePath.G());
								errorText.W(jsonReader.GetCurrentNodeContent());
								errorText.q(':');
							}
							check = !jsonReader.ContainsPath(errorMessagePath.G());
							if (!check) {
								jsonReader.ValidateXPath(errorMessagePath.G());
								errorText.N(jsonReader.GetCurrentNodeContent());
							}
						}
					}
				}
				// No details found: the transport's own exception propagates unchanged.
				check = !(errorText.X() == 0);
				if (!check) {
					throw ex;
				}
				throw new ErrorCodeException(601,errorText.G());
			}
	
			// The body is parsed only for JSON or XML content types. Any other type leaves both
			// parsers empty, and ResolveValue then yields empty values.
			jsonResponse = this.IsJsonResponse();
			check = !jsonResponse;
			if (!check) {
				xmlReader.FeedText(TextUtil.kU(bv()));
			} else {
				check = !this.IsXmlResponse();
				if (!check) {
					jsonReader.ApplyConfigString(TextUtil.kU(bv()));
				}
			}
			return result;
		}
	
		/// <summary>
		/// Converts the data to bytes with TextUtil.kH and passes them to KQ. Send uses this to
		/// attach the request body. The return value is always 0.
		/// </summary>
		protected internal int SetRequestUrl(string data) {
			this.KQ(TextUtil.kH(data));
			return 0;
		}
	
		/// <summary>
		/// With a body: requires SignCustomRequest, defaults the method to POST and the region to
		/// us-east-1, takes the resource path and query parameters from requestUrl, hashes the
		/// body, signs with Signature Version 4 and dispatches. Without a body: a URL that already
		/// contains "Signature=", or SignCustomRequest being false, sends the URL as given.
		/// Otherwise signatureVersion "4" selects SendSignedV4 and any other value selects
		/// SendSignedV2. In every case the response body is returned as text.
		/// </summary>
		public virtual string Send(string requestUrl, string data, string headers) {
			DistinguishedNameReader method;
			DistinguishedNameReader payload;
			DistinguishedNameReader payloadHash;
			DistinguishedNameReader target;
	
			ClearHeaders();
			bool check = headers == null;
			if (!check) {
				// Caller-supplied raw headers go to the transport through iR. They are separate
				// from the signed header list.
				iR(headers);
			}
	
			check = data == null || !(((SecurityProviderBase)this).GetLength(data) > 0);
			if (!check) {
				check = SignCustomRequest;
				if (!check) {
					throw new ErrorCodeException(601,"This component only supports GETs. You cannot use this method to PUT custom requests containing RequestData.");
				}
	
				method = new DistinguishedNameReader();
				payload = new DistinguishedNameReader();
				payloadHash = new DistinguishedNameReader();
	
				check = !(httpMethod.X() == 0);
				if (!check) {
					method.W("POST");
				} else {
					method.o(httpMethod);
				}
	
				// SetRegion also rebuilds url through RebuildEndpoint, and KJ then sets the real
				// request URL.
				check = !(region.X() == 0);
				if (!check) {
					SetRegion("us-east-1");
				}
	
				KJ(requestUrl);
				SetResourcePath(qk());
				ClearParams();
				target = new DistinguishedNameReader();
				target.W(requestUrl);
				check = target.J("?") <= -1;
				if (!check) {
					this.ParseQueryParams(target.NN(target.J("?") + 1));
				}
				payload.W(data);
	
				// Despite its name, SetRequestUrl attaches the body bytes.
				SetRequestUrl(data);
				SetRequestMethod(method.G());
	
				// Cleared again so that the signed header list holds only the hash header and the
				// headers ApplySigV4 adds.
				ClearHeaders();
	
				// The payload hash is the hex digest (ComputeSha256 uses format 1), and the same
				// text is both sent as a header and placed in the canonical request.
				this.ComputeSha256(payload,payloadHash);
				this.AddHeader("x-amz-content-sha256",payloadHash.G());
				SignRequest(payloadHash.G());
				// Methods that DispatchByMethod does not handle fall back to the PUT-style
				// transport call s.
				check = this.DispatchByMethod(method,requestUrl);
				if (!check) {
					this.s(requestUrl);
				}
			} else {
				target = new DistinguishedNameReader();
				target.W(requestUrl);
	
				check = target.J("Signature=") != -1 || !SignCustomRequest;
				if (!check) {
					check = !signatureVersion.M("4");
					if (!check) {
						return this.SendSignedV4(requestUrl);
					}
	
					return this.SendSignedV2(requestUrl);
				} else {
	
					// An unsigned send uses httpMethod when it is set and recognized, and a plain
					// GET otherwise.
					check = httpMethod.X() != 0 && this.DispatchByMethod(httpMethod, requestUrl);
					if (!check) {
						((ITransport)this).R(requestUrl);
					}
				}
			}
			return TextUtil.kU(bv());
		}
	
		/// <summary>
		/// Splits requestUrl at the first "?", stores the part before it as url, and adds each
		/// name=value pair from the query to the Signature Version 2 parameters after the four
		/// fixed ones. Pairs with an empty name or an empty value are dropped. GetRequest then
		/// re-signs and sends to url.
		/// </summary>
		private string SendSignedV2(string requestUrl) {
			BuildSignedQuery();
			DistinguishedNameReader baseUrl = new DistinguishedNameReader();
			DistinguishedNameReader query = new DistinguishedNameReader();
			baseUrl.W(requestUrl);
			query.W(requestUrl);
			int index = baseUrl.J("?");
			bool check = index <= -1;
			if (!check) {
				query.U(index + 1);
				baseUrl.L(0,index);
			}
			QueryTokenizer pairs;
			QueryTokenizer pair;
			string name;
			string value;
			pairs = new QueryTokenizer();
			this.IndexOfUrl(baseUrl.G());
			// QueryTokenizer splits on "&". Each piece is then split on "=", and the first two
			// tokens become the name and the value.
			pairs.X(query.G(),"&");
			while (pairs.F()) {
				pair = new QueryTokenizer();
				pair.X(pairs.h(),"=");
				name = pair.c();
				value = pair.c();
				check = ((SecurityProviderBase)this).GetLength(name) != 0 && ((SecurityProviderBase)this).GetLength(value) != 0;
				if (!check) {}
				else
					queryParams.U(name,value);
			}
	
			this.GetRequest();
	
			return TextUtil.kU(bv());
		}
	
		private string SendSignedV4(string requestUrl) {
			ClearParams();
			ClearHeaders();
	
			SetRequestMethod("GET");
			SetResourcePath("");
			DistinguishedNameReader baseUrl = new DistinguishedNameReader();
			DistinguishedNameReader query = new DistinguishedNameReader();
			DistinguishedNameReader path = new DistinguishedNameReader();
			baseUrl.W(requestUrl);
			// Without a "?", or with "?" as the last character, the whole URL is kept and no query
			// is parsed.
			int index = baseUrl.J("?");
			bool check = index <= -1 || !(index + 1 < baseUrl.X());
			if (!check) {
				query.W(baseUrl.NN(index + 1));
				baseUrl.L(0,index);
			}
	
			check = query.X() <= 0;
			if (!check) {
				this.ParseQueryParams(query.G());
			}
	
			// A "://" at index 0 or missing leaves url untouched and the resource path empty.
			index = baseUrl.J("://");
			check = index <= 0;
			if (!check) {
				int hostStart = index + 3;
				path.W(baseUrl.NN(hostStart));
				index = path.J("/");
				// No "/" after the host, or nothing after that "/", leaves the resource path
				// empty.
				check = index <= 0 || !(index + 1 < path.X());
				if (!check) {
					path.U(index + 1);
					SetResourcePath(path.G());
					baseUrl.L(0,hostStart + index + 1);
				}
			}
			this.IndexOfUrl(baseUrl.G());
	
			DistinguishedNameReader emptyBody = new DistinguishedNameReader();
			DistinguishedNameReader bodyHash = new DistinguishedNameReader();
			DistinguishedNameReader versionHeader = new DistinguishedNameReader();
			DistinguishedNameReader extraHeaders = new DistinguishedNameReader();
			ClearHeaders();
			versionHeader.N("x-amz-");
			versionHeader.N(this.GetServiceName());
			versionHeader.N("-version");
			this.AddHeader(versionHeader.G(),this.GetApiVersion());
			// emptyBody is never written to, so this is the hash of an empty payload.
			this.ComputeSha256(emptyBody,bodyHash);
			this.AddHeader("x-amz-content-sha256",bodyHash.G());
			extraHeaders.W(qL());
	
			// The extra headers are moved from the transport's raw list into the signed list.
			// Every line of "Name: value" is then both sent and signed.
			iR("");
			check = extraHeaders.X() <= 0;
			if (!check) {
				ItemListWrapper names = new ItemListWrapper();
				ItemListWrapper values = new ItemListWrapper();
				SplitHeaderLines(extraHeaders.G(),names,values);
				int i;
				for(i = 0; i < names.Count(); i++) {
					this.AddHeader(names.GetItemText(i),values.GetItemText(i));
				}
			}
	
			SignRequest(bodyHash.G());
	
			this.SendQuery();
			return TextUtil.kU(bv());
		}
	
		/// <summary>
		/// Adds each name=value pair of an "&amp;"-separated query to paramNames/paramValues in
		/// order. Pairs with an empty name are skipped, but the value may be empty.
		/// </summary>
		protected internal void ParseQueryParams(string query) {
			QueryTokenizer pairs;
			QueryTokenizer pair;
			pairs = new QueryTokenizer();
			pairs.X(query,"&");
			while (pairs.F()) {
				pair = new QueryTokenizer();
				pair.X(pairs.h(),"=");
				string name = pair.c();
				string value = pair.c();
				bool check = !(((SecurityProviderBase)this).GetLength(name) == 0);
				if (!check) {}
				else {
					paramNames.Add(name);
					paramValues.Add(value);
				}
			}
		}
	
		/// <summary>
		/// Splits text on CRLF, skipping blank lines, and splits each line at its first ':' into a
		/// name and a value, passing both through u(). A line without ':' is stored whole as both
		/// its name and its value. The return value is always 0.
		/// </summary>
		protected internal int SplitHeaderLines(string text, ItemListWrapper names, ItemListWrapper values) {
			int result = 0;
			ItemListWrapper lines = new ItemListWrapper();
			DistinguishedNameReader name = new DistinguishedNameReader();
			DistinguishedNameReader value = new DistinguishedNameReader();
	
			SplitIntoList(text,"\r\n",lines);
	
			int i;
			for(i = 0; i < lines.Count(); i++){
				name.W(lines.GetItemText(i));
				value.W(lines.GetItemText(i));
				int colon = name.d(':');
				bool check = colon == -1;
				if (!check) {
					name.L(0,colon);
					value.U(colon + 1);
					name.u();
					value.u();
				}
				names.Add(name.G());
				values.Add(value.G());
			}
	
			return result;
		}
	
		/// <summary>
		/// The list is passed through RemoveFirst, as ClearParams and ClearHeaders do, then filled
		/// with the non-empty parts only. For example, "a,,b" split on "," adds a and b.
		/// </summary>
		public static void SplitIntoList(string text, string separator, ItemListWrapper list){
			list.RemoveFirst();
			string[] parts = TextUtil.s(text,separator);
			int i;
			for(i = 0; i < parts.Length; i++){
				bool check = parts[i].Length <= 0;
				if (!check) {
					list.Add(parts[i]);
				}
			}
		}
	
		/// <summary>
		/// Parses the current response body with jsonReader and returns the node content at path,
		/// or null when the path is absent. It reads the body, not the response headers.
		/// </summary>
		public string GetHeaderValue(string path){
			jsonReader.SetBuildDom(true);
			jsonReader.ApplyConfigString(TextUtil.kU(bv()));
			if (jsonReader.ContainsPath(path)) {
				jsonReader.ValidateXPath(path);
				return jsonReader.GetCurrentNodeContent();
			}
	
			return null;
		}
	
		/// <summary>
		/// Sends through the transport call for DELETE, GET, HEAD, POST or PUT and returns true.
		/// Any other method, MOVE included, sends nothing and returns false so the caller can
		/// choose a fallback.
		/// </summary>
		public bool DispatchByMethod(DistinguishedNameReader method, string target){
			bool check = !method.M("DELETE");
			if (!check) {
				((ITransport)this).e(target);
				return true;
			} else {
				check = !method.M("GET");
				if (!check) {
					((ITransport)this).R(target);
					return true;
				} else {
					check = !method.M("HEAD");
					if (!check) {
						this.l(target);
						return true;
					} else {
						check = !method.M("POST");
						if (!check) {
							((ITransport)this).Y(target);
							return true;
						} else {
							check = !method.M("PUT");
							if (!check) {
								this.s(target);
								return true;
							}}}}}
	
			return false;
		}
	
		/// <summary>
		/// Handles this class's named settings. setting.a() true means a read, which returns the
		/// value; otherwise the setting's value is stored and "" is returned. Names not handled
		/// here fall through to base.ReadProperty.
		/// </summary>
		protected internal override string ReadProperty(ConfigReader setting) {
			// TransferredData is read-only. A write returns "" and changes nothing.
			bool check = !setting.Y("TransferredData");
			if (!check) {
				check = !setting.a();
				if (!check)
					return TextUtil.kU(bv());
				return "";
			}
	
			// TransferredHeaders has no write branch here, so a write falls through to
			// base.ReadProperty.
			check = !setting.Y("TransferredHeaders");
			if (!check) {
				check = !setting.a();
				if (!check)
					return bq();
			} else {
				check = !setting.Y("SignCustomRequest");
				if (!check) {
					check = !setting.a();
					if (!check)
						return SignCustomRequest ? "True" : "False";
					SignCustomRequest = setting.M();
					return "";
				}
				check = !setting.Y("APIVersion");
				if (!check) {
					check = !setting.a();
					if (!check)
						return apiVersion.G();
					apiVersion.W(setting.N());
					return "";
				}
				// SentHeaders and FullRequest throw unless qc() is true, whether read or written.
				check = !setting.Y("SentHeaders");
				if (!check) {
					check = qc();
					if (!check)
						throw new ErrorCodeException(601,"You must set TransferredRequest to On first.");
					check = !setting.a();
					if (!check)
						return TextUtil.kV(bek);
					return "";
				}
				check = !setting.Y("HTTPMethod");
				if (!check) {
					check = !setting.a();
					if (!check)
						return httpMethod.G();
					httpMethod.W(setting.N());
					return "";
				}
				check = !setting.Y("FullRequest");
				if (!check) {
					check = qc();
					if (!check)
						throw new ErrorCodeException(601,"You must set TransferredRequest to On first.");
					check = !setting.a();
					if (!check)
						return TextUtil.kV(bek) + TextUtil.kV(bel.U());
					return "";
				}
				// Status line, response headers and body, joined with CRLF.
				check = !setting.Y("FullResponse");
				if (!check) {
					check = !setting.a();
					if (!check)
						return qW() + "\r\n" + bq() + "\r\n" + TextUtil.kU(bv());
					return "";
				}
				check = !setting.Y("URL");
				if (!check) {
					check = !setting.a();
					if (!check)
						return GetUrl();
					this.IndexOfUrl(setting.N());
					return "";
				}
				check = !setting.Y("SignatureVersion");
				if (!check) {
					check = !setting.a();
					if (!check)
						return signatureVersion.G();
					signatureVersion.W(setting.G());
					return "";
				}
				check = !setting.Y("Region");
				if (!check) {
					check = !setting.a();
					if (!check)
						return this.GetRegion();
					SetRegion(setting.N());
					return "";
				}
				check = !setting.Y("NameOnlyQueryParams");
				if (!check) {
					check = !setting.a();
					if (!check)
						return nameOnlyQueryParams.G();
					nameOnlyQueryParams.W(setting.N());
					return "";
				}
			}
			return base.ReadProperty(setting);
		}
	
		public string GetServiceName() {
			return serviceName.G();
		}
	
		public string GetRegion() {
			return region.G();
		}
	
		public string GetResourcePath() {
			return resourcePath.G();
		}
	
		public string GetRequestMethod() {
			return requestMethod.G();
		}
	
		/// <summary>
		/// SetServiceName and SetRegion rebuild url from the service and region. The Raw variants
		/// store the value only, which leaves url as it is.
		/// </summary>
		public void SetServiceName(string value) {
			serviceName.W(value);
			serviceName.m();
			RebuildEndpoint();
		}
	
		public void SetServiceNameRaw(string value) {
			serviceName.W(value);
			serviceName.m();
		}
	
		public void SetRegion(string value) {
			region.W(value);
			RebuildEndpoint();
		}
	
		public void SetRegionRaw(string value) {
			region.W(value);
		}
	
		public void SetResourcePath(string value) {
			resourcePath.W(value);
		}
	
		public void SetRequestMethod(string value) {
			requestMethod.W(value);
		}
	
		/// <summary>
		/// Builds url + resource path, then "?" and the params joined by "&amp;". Names listed in
		/// nameOnlyQueryParams are written without "=value". For example, with params acl and x=1
		/// and nameOnlyQueryParams "acl", the result is "...?acl&amp;x=1". It sends with the
		/// request method, without reinitializing or query signing.
		/// </summary>
		public void SendQuery() {
			DistinguishedNameReader target = new DistinguishedNameReader();
			ItemListWrapper nameOnly = new ItemListWrapper();
			target.N(GetUrl());
			target.N(GetResourcePath());
			SplitIntoList(nameOnlyQueryParams.G(),",",nameOnly);
			int i;
			bool check = paramNames.Count() <= 0;
			if (!check) {
				target.N("?");
				for(i = 0; i < paramNames.Count(); i++) {
					check = i <= 0;
					if (!check) {
						target.N("&");
					}
					target.N(paramNames.GetItemText(i));
					// Only names missing from the name-only list get their value. Values are
					// appended without further encoding.
					check = !(nameOnly.IndexOf(paramNames.GetItemText(i)) == -1);
					if (!check) {
						target.q('=');
						target.N(paramValues.GetItemText(i));
					}
				}
			}
	
			SendRequestTo(GetRequestMethod(),false,false,target.G());
		}
	
		/// <summary>
		/// Exact match through CompareOrdinal, so names that differ only in letter case are treated
		/// as different headers.
		/// </summary>
		private bool HasHeader(string name){
			int i;
	
			for(i = 0; i < headerNames.Count(); i++) {
				bool check = !(CompareOrdinal(headerNames.GetItemText(i),name) == 0);
				if (!check)
					return true;
			}
			return false;
		}
	
		/// <summary>
		/// Reads the response Content-Type header and tests it with H("/json"). An absent header
		/// leaves the buffer empty.
		/// </summary>
		private bool IsJsonResponse() {
			DistinguishedNameReader contentType = new DistinguishedNameReader();
			ReadHeader("Content-Type",contentType);
			return contentType.H("/json");
		}
	
		private bool IsXmlResponse() {
			DistinguishedNameReader contentType = new DistinguishedNameReader();
			ReadHeader("Content-Type",contentType);
			return contentType.H("/xml");
		}
	
		protected internal virtual void RebuildEndpoint() {
			DistinguishedNameReader endpoint = new DistinguishedNameReader();
			endpoint.N(useHttps ? "https://" : "http://");
			endpoint.N(serviceName.G());
			endpoint.N(".");
			endpoint.N(region.G());
			endpoint.N(".amazonaws.com/");
			this.IndexOfUrl(endpoint.G());
		}
	
		protected internal void AppendHostPart(DistinguishedNameReader output){
			DistinguishedNameReader host = new DistinguishedNameReader();
			host.W(GetUrl());
			int schemeEnd = host.J("://");
			int pathStart;
			bool check = schemeEnd <= 0;
			if (!check) {
				host.U(schemeEnd + 3);
			}
	
			pathStart = host.J("/");
			check = pathStart <= 0;
			if (!check) {
				host.L(0,pathStart);
			}
	
			output.N(host.G());
		}
	
		/// <summary>
		/// Reorders paramNames and paramValues in place, so SendQuery later sees the same order. It
		/// compares every pair i &lt; k with AwsUtilities.s and, when the result is positive,
		/// writes the k-th entry at i and the i-th entry at k through Insert. It then appends
		/// name=value pairs joined by "&amp;" and a newline, as the canonical query line.
		/// </summary>
		private void AppendSortedParams(DistinguishedNameReader output){
			DistinguishedNameReader firstName = new DistinguishedNameReader();
			DistinguishedNameReader secondName = new DistinguishedNameReader();
			DistinguishedNameReader firstValue = new DistinguishedNameReader();
			DistinguishedNameReader secondValue = new DistinguishedNameReader();
	
			int i;
			for(i = 0; i < (paramNames.Count() - 1); i++) {
				int k = i + 1;
				for(; k < paramNames.Count(); k++){
					firstName.W(paramNames.GetItemText(i));
					firstValue.W(paramValues.GetItemText(i));
					secondName.W(paramNames.GetItemText(k));
					secondValue.W(paramValues.GetItemText(k));
	
					bool check = AwsUtilities.s(firstName.G(),secondName.G()) <= 0;
					if (!check) {
						paramNames.Insert(i,secondName.G());
						paramNames.Insert(k,firstName.G());
						paramValues.Insert(i,secondValue.G());
						paramValues.Insert(k,firstValue.G());
					}
				}
			}
			AppendParams(output);
			output.N("\n");
		}
	
		/// <summary>
		/// Writes params as name=value joined by "&amp;", with no encoding at this point.
		/// </summary>
		protected internal void AppendParams(DistinguishedNameReader output){
			int i;
	
			for(i = 0; i < paramNames.Count(); i++){
				bool check = i <= 0;
				if (!check) {
					output.N("&");
				}
				output.N(paramNames.GetItemText(i));
				output.N("=");
				output.N(paramValues.GetItemText(i));
			}
		}
	
		/// <summary>
		/// Uses the same pairwise AwsUtilities.s comparison and Insert rewrite as
		/// AppendSortedParams, applied to the parallel header lists.
		/// </summary>
		private void SortHeaders(ItemListWrapper names, ItemListWrapper values){
			DistinguishedNameReader firstName = new DistinguishedNameReader();
			DistinguishedNameReader secondName = new DistinguishedNameReader();
			DistinguishedNameReader firstValue = new DistinguishedNameReader();
			DistinguishedNameReader secondValue = new DistinguishedNameReader();
	
			int i;
			for(i = 0; i < (names.Count() - 1); i++) {
				int k = i + 1;
				for(; k < names.Count(); k++){
					firstName.W(names.GetItemText(i));
					secondName.W(names.GetItemText(k));
					firstValue.W(values.GetItemText(i));
					secondValue.W(values.GetItemText(k));
	
					bool check = AwsUtilities.s(firstName.G(),secondName.G()) <= 0;
					if (!check) {
						names.Insert(i,secondName.G());
						names.Insert(k,firstName.G());
						values.Insert(i,secondValue.G());
						values.Insert(k,firstValue.G());
					}
				}
			}
		}
	
		/// <summary>
		/// Produces the SignedHeaders value: the names in their current order, joined by ";".
		/// </summary>
		private void AppendSignedHeaders(DistinguishedNameReader output, ItemListWrapper names){
			int i;
	
			for(i = 0; i < names.Count(); i++) {
				bool check = i <= 0;
				if (!check) {
					output.N(";");
				}
				output.N(names.GetItemText(i));
			}
		}
	
		/// <summary>
		/// One "name:value\n" line per header. The caller adds one more newline after the last
		/// line.
		/// </summary>
		private void AppendCanonicalHeaders(DistinguishedNameReader output, ItemListWrapper names, ItemListWrapper values){
			int i;
			for(i = 0; i < names.Count(); i++) {
	
				output.N(names.GetItemText(i));
				output.N(":");
				output.N(values.GetItemText(i));
				output.N("\n");
			}
		}
	
		/// <summary>
		/// Both parallel lists are reset together so their indexes stay paired.
		/// </summary>
		protected internal void ClearParams() {
			paramNames.RemoveFirst();
			paramValues.RemoveFirst();
		}
	
		protected internal void ClearHeaders() {
			headerNames.RemoveFirst();
			headerValues.RemoveFirst();
		}
	
		protected internal void AddHeader(string name, string value) {
			headerNames.Add(name);
			headerValues.Add(value);
		}
	
		/// <summary>
		/// Finds "Name: " in the raw response headers from bq() and copies the text up to the next
		/// CRLF into output. The match is case-sensitive, and output stays unchanged when the
		/// header is absent or its value is empty.
		/// </summary>
		protected internal void ReadHeader(string name, DistinguishedNameReader output){
			DistinguishedNameReader prefix = new DistinguishedNameReader();
			DistinguishedNameReader headers = new DistinguishedNameReader();
			prefix.W(name);
			prefix.N(": ");
			headers.W(bq());
			int start = headers.J(prefix.G());
			bool check = start < 0;
			if (!check) {
				// start now points just past "Name: ", where the value begins.
				start += prefix.X();
				int end = headers.v("\r\n",start);
				check = end <= start;
				if (!check) {
					headers.L(start,end);
					output.W(headers.G());
				}
			}
		}
	
		/// <summary>
		/// Signs with "%2F" decoded back to "/" in the canonical path.
		/// </summary>
		protected internal void SignRequest(string payloadHash) {
			this.ApplySigV4(payloadHash,true);
		}
	
		/// <summary>
		/// Adds Date, x-amz-date and the version header (unless one is already present), then
		/// builds the canonical request, the string to sign and the signing key, and adds an
		/// Authorization header. Because Authorization is added last, it is never among the signed
		/// headers. Its form is "AWS4-HMAC-SHA256
		/// Credential=&lt;key&gt;/&lt;scope&gt;,SignedHeaders=&lt;names&gt;,Signature=&lt;hex&gt;".
		/// </summary>
		protected internal void ApplySigV4(string payloadHash, bool decodeSlashes){
			DistinguishedNameReader authorization = new DistinguishedNameReader();
			DistinguishedNameReader date = new DistinguishedNameReader();
			DistinguishedNameReader amzDate = new DistinguishedNameReader();
			DistinguishedNameReader versionHeader = new DistinguishedNameReader();
			DistinguishedNameReader signedHeaders = new DistinguishedNameReader();
			// AwsUtilities.J fills both date formats. The first 8 characters of amzDate are used
			// as the day of the scope and the key.
			AwsUtilities.J(date,amzDate);
			this.AddHeader("Date",date.G());
			this.AddHeader("x-amz-date",amzDate.G());
			versionHeader.W("x-amz-");
			versionHeader.N(serviceName.G());
			versionHeader.N("-version");
			bool check = HasHeader(versionHeader.G());
			if (!check) {
				this.AddHeader(versionHeader.G(),this.GetApiVersion());
			}
	
			DistinguishedNameReader canonicalRequest = new DistinguishedNameReader();
			BuildCanonicalRequest(payloadHash,decodeSlashes,signedHeaders,canonicalRequest);
	
			DistinguishedNameReader stringToSign = new DistinguishedNameReader();
			DistinguishedNameReader scope = new DistinguishedNameReader();
			BuildStringToSign(amzDate.G(),canonicalRequest,scope,stringToSign);
	
			DistinguishedNameReader mac = new DistinguishedNameReader();
			DistinguishedNameReader signature = new DistinguishedNameReader();
			DistinguishedNameReader key = new DistinguishedNameReader();
			// The same day string feeds the key derivation and, through BuildStringToSign, the
			// scope, so the two always agree.
			DeriveSigningKey(amzDate.G().Substring(0,8),key);
			ComputeHmacStep(key,stringToSign.G(),mac);
	
			// Base64Encode emits hex text, which is the form the signature takes.
			Base64Encode(mac,signature);
			authorization.W("AWS4-HMAC-SHA256 Credential=");
			authorization.N(GetAccessKeyId());
			authorization.N("/");
			authorization.N(scope.G());
			authorization.N(",SignedHeaders=");
			authorization.N(signedHeaders.G());
			authorization.N(",Signature=");
			authorization.N(signature.G());
			this.AddHeader("Authorization",authorization.G());
		}
	
		/// <summary>
		/// The Signature V4 canonical request of the request set (method, resource path, query parameters, the
		/// headers added and the host of the URL) and its signed header names.
		/// </summary>
		protected internal void BuildCanonicalRequest(string payloadHash, bool decodeSlashes, DistinguishedNameReader signedHeaders, DistinguishedNameReader canonicalRequest){
			DistinguishedNameReader host = new DistinguishedNameReader();
			ItemListWrapper names = new ItemListWrapper();
			ItemListWrapper values = new ItemListWrapper();
			DistinguishedNameReader name = new DistinguishedNameReader();
			int i;
			// Header names are copied through m() into a working list, which leaves headerNames
			// itself unchanged for WriteHeaders.
			for(i = 0; i < headerNames.Count(); i++) {
				name.W(headerNames.GetItemText(i));
				name.m();
				names.Add(name.G());
				values.Add(headerValues.GetItemText(i));
			}
			// host is signed but not added to headerNames, so WriteHeaders never sends it from
			// this list.
			AppendHostPart(host);
			names.Add("host");
			values.Add(host.G());
			SortHeaders(names,values);
			this.AppendSignedHeaders(signedHeaders,names);
	
			DistinguishedNameReader path = new DistinguishedNameReader();
			canonicalRequest.N(GetRequestMethod());
			canonicalRequest.N("\n");
			path.W(GetResourcePath());
			// A resource path that is empty or lacks a leading "/" is rebuilt from the "/%s"
			// pattern, so "p" becomes "/p" and an empty path becomes "/".
			bool check = path.X() != 0 && path.e("/");
			if (!check) {
				path.d("/%s",GetResourcePath());
			}
			check = !decodeSlashes;
			if (!check) {
				path.C("%2F","/");
			}
			canonicalRequest.N(path.G());
			canonicalRequest.N("\n");
			AppendSortedParams(canonicalRequest);
			AppendCanonicalHeaders(canonicalRequest,names,values);
			// This extra newline closes the header block, and the signed header line comes after
			// it.
			canonicalRequest.N("\n");
			canonicalRequest.N(signedHeaders.G());
			canonicalRequest.N("\n");
			canonicalRequest.N(payloadHash);
		}
	
		/// <summary> The Signature V4 string to sign of a canonical request made at amzDate, and its credential scope. </summary>
		protected internal void BuildStringToSign(string amzDate, DistinguishedNameReader canonicalRequest, DistinguishedNameReader scope, DistinguishedNameReader stringToSign){
			stringToSign.N("AWS4-HMAC-SHA256\n");
			stringToSign.N(amzDate);
			stringToSign.N("\n");
			DistinguishedNameReader day;
			DistinguishedNameReader requestHash;
			day = new DistinguishedNameReader();
			day.W(amzDate);
			// Keeps the first 8 characters, the day part of amzDate.
			day.L(0,8);
			scope.W(day.G());
			scope.N("/");
			scope.N(region.G());
			scope.N("/");
			scope.N(serviceName.G());
			scope.N("/aws4_request");
			stringToSign.N(scope.G());
			stringToSign.N("\n");
			requestHash = new DistinguishedNameReader();
			this.ComputeSha256(canonicalRequest,requestHash);
			stringToSign.N(requestHash.G());
		}
	
		/// <summary> The Signature V4 signing key of the day (yyyyMMdd), region and service, from the secret key. </summary>
		protected internal void DeriveSigningKey(string day, DistinguishedNameReader key){
			DistinguishedNameReader mac = new DistinguishedNameReader();
			// Starts the chain from "AWS4" followed by the secret key. Each HMAC result then
			// becomes the key for the next step: day, region, service and finally "aws4_request".
			key.W("AWS4");
			key.N(GetSecretKey());
			ComputeHmacStep(key,day,mac);
			key.J(mac.G(),mac.X());
			ComputeHmacStep(key,region.G(),mac);
			key.J(mac.G(),mac.X());
			ComputeHmacStep(key,serviceName.G(),mac);
			key.J(mac.G(),mac.X());
			ComputeHmacStep(key,"aws4_request",mac);
			key.J(mac.G(),mac.X());
		}
	
		/// <summary>
		/// Copies key into a fresh buffer and clears output before computing HMAC-SHA-256 of data
		/// through queryParams.p, so output never holds an earlier result.
		/// </summary>
		protected internal void ComputeHmacStep(DistinguishedNameReader key, string data, DistinguishedNameReader output){
			DistinguishedNameReader keyCopy = new DistinguishedNameReader();
			DistinguishedNameReader message = new DistinguishedNameReader();
	
			keyCopy.J(key.G(),key.X());
			message.W(data);
			output.L();
			queryParams.p(keyCopy,message,"SHA-256",output,false);
		}
	
		protected internal void ComputeSha256(DistinguishedNameReader data, DistinguishedNameReader output) {
			ComputeHash(data,"sha-256",1,output);
		}
	
		/// <summary>
		/// Hashes the text of data as bytes from TextUtil.kH. Format 0 stores the raw digest,
		/// format 1 stores its hex text through Base64Encode, and format 2 passes the digest to S
		/// with its length. Any other format leaves output empty. A failing hash is rethrown as a
		/// 601 error naming the algorithm.
		/// </summary>
		protected internal void ComputeHash(DistinguishedNameReader data, string algorithm, int format, DistinguishedNameReader output) {
			byte[] input = TextUtil.kH(data.G());
	
			byte[] digest = new byte[0];
	
			try {
				digest = CryptoUtil.ComputeHashOf(algorithm,input);
			} catch (System.Exception) {
				throw new ErrorCodeException(601,"Error when using hashing data with hash method '" + algorithm + "'.");
			}
	
			output.L();
	
			DistinguishedNameReader raw;
			bool check = !(format == 0);
			if (!check)
				output.a(digest);
			else {
				check = !(format == 1);
				if (!check) {
					raw = new DistinguishedNameReader();
					raw.a(digest);
					Base64Encode(raw,output);
				}else {
					check = !(format == 2);
					if (!check)
						output.S(digest,digest.Length);
				}
			}
		}
	
		/// <summary>
		/// Despite its name, it appends the MultiFormatCodec.ToHex form of the data's bytes, read
		/// as US-ASCII text. It appends to output without clearing it.
		/// </summary>
		protected internal void Base64Encode(DistinguishedNameReader data, DistinguishedNameReader output) {
			byte[] input = TextUtil.kH(data.G());
			byte[] encoded;
	
			encoded = MultiFormatCodec.ToHex(input,false);
	
			output.N(TextUtil.nn(encoded,"US-ASCII"));
		}
	
		/// <summary>
		/// Writes the signed header list onto the outgoing request as "Name: value\r\n" lines. It
		/// is the point where the headers built by Send and SendSignedV4 reach the wire.
		/// </summary>
		protected internal override void WriteHeaders(TextBuffer output){
			int i;
			for(i = 0; i < headerNames.Count(); i++) {
				output.AppendText(headerNames.GetItemText(i));
				output.AppendText(": ");
				output.AppendText(headerValues.GetItemText(i));
				output.AppendText("\r\n");
			}
		}
	}
}
