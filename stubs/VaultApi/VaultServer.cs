// Stand-in for the cloud vault API that QuataTra.Client.APIProvider calls: a small HttpListener
// server on 127.0.0.1. Its whole state (organization, clients, credentials, tokens, agents, and
// everything an agent sends) is one JSON file, read afresh and written back on every request, so a
// run can be checked there. Only the endpoints that APIProvider calls are served.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace VaultApi
{
    public class VaultServer
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly object gate = new object();
        private HttpListener listener;
        private string statePath;

        /// <summary>
        /// Serves on http://127.0.0.1:port/ and on each further address ("host:port") from the state
        /// file, which is seeded when missing.
        /// </summary>
        public void Start(int port, string statePath, params string[] moreAddresses)
        {
            this.statePath = Path.GetFullPath(statePath);
            if (!File.Exists(this.statePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.statePath));
                using (Stream seed = Assembly.GetExecutingAssembly().GetManifestResourceStream("VaultApi.seed.json"))
                using (FileStream file = File.Create(this.statePath))
                {
                    seed.CopyTo(file);
                }
            }
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            foreach (string address in moreAddresses)
                listener.Prefixes.Add(string.Format("http://{0}/", address));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>
        /// The state as the calls leave it; a given change is written back between two calls.
        /// </summary>
        public JObject State(Action<JObject> change = null)
        {
            lock (gate)
            {
                var state = (JObject)Parse(File.ReadAllText(statePath));
                if (change != null)
                {
                    change(state);
                    File.WriteAllText(statePath, state.ToString(Formatting.Indented));
                }
                return state;
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private class Call
        {
            public string Method;
            public string Path;
            public string Host;
            public string ContentType;
            public NameValueCollection Query;
            public NameValueCollection Form = new NameValueCollection();
            public NameValueCollection Headers;
            public byte[] Body;
            public JObject State;
            public bool Changed;
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            var call = new Call()
            {
                Method = request.HttpMethod,
                Path = request.Url.AbsolutePath.TrimStart('/'),
                Host = request.Url.Authority,
                ContentType = request.ContentType ?? "",
                Headers = request.Headers,
            };
            int q = request.RawUrl.IndexOf('?');
            call.Query = HttpUtility.ParseQueryString(q < 0 ? "" : request.RawUrl.Substring(q + 1));
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                call.Body = body.ToArray();
            }
            if (call.ContentType.StartsWith("application/x-www-form-urlencoded"))
            {
                call.Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(call.Body));
            }

            JToken reply;
            byte[] file = null;
            lock (gate)
            {
                call.State = (JObject)Parse(File.ReadAllText(statePath));
                if (call.Path.StartsWith("downloads/"))
                {
                    file = Download(call, call.Path.Substring("downloads/".Length));
                    reply = null;
                }
                else
                {
                    reply = Route(call);
                }
                if (call.Changed)
                {
                    File.WriteAllText(statePath, call.State.ToString(Formatting.Indented));
                }
            }

            HttpListenerResponse response = context.Response;
            byte[] data;
            if (file != null)
            {
                response.ContentType = "application/octet-stream";
                data = file;
            }
            else
            {
                if (reply == null)
                {
                    response.StatusCode = 404;
                    reply = V1Error("Not found");
                }
                response.ContentType = "application/json";
                data = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            }
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        private JToken Route(Call c)
        {
            string route = c.Method + " " + c.Path;
            Match id = Regex.Match(c.Path, @"^api/v2/client_token/passwords/(\d+)$");
            if (c.Method == "PATCH" && id.Success)
                return SavePasswordV2(c, id.Groups[1].Value);

            switch (route)
            {
                case "GET api/version":
                    return new JObject { ["status"] = true, ["results"] = new JObject { ["version"] = c.State["api_version"] } };
                case "POST api/v2/auth/consolidated_client_auth":
                    return Authorize(c);
                case "POST api/v2/auth/refresh":
                    return Refresh(c);
                case "POST api/v2/client_token/passwords":
                    return SavePasswordV2(c, null);
                case "POST api/v2/client_token/senderror":
                    return SendError(c);
                case "GET api/datacenter/get":
                    return new JObject { ["status"] = true, ["results"] = new JArray(Items(c, "datacenters").Where(x => c.Query["is_clover"] != "1" || (bool)x["isclover"])) };
            }

            // Every other call names its client by the client (legacy) token.
            JObject client = ClientByToken(c, c.Query["token"] ?? c.Form["token"]);
            if (client == null)
                return V1Error("Invalid token");

            switch (route)
            {
                case "GET api/agent/get_passwords":
                    return GetPasswords(c, client);
                case "POST api/agent/update_passwords":
                    return UpdatePasswords(c, client);
                case "POST api/password/save":
                    return SavePasswordV1(c, client);
                case "POST api/logging/add":
                    return AddLog(c, client);
                case "GET api/agent/get_agent_config":
                    return new JObject { ["status"] = true, ["results"] = client["agent_config"] ?? new JObject() };
                case "GET api/agent/get_agent_jobs":
                    return GetAgentJobs(c, client);
                case "GET api/agent/get_next_agent_command":
                    return GetNextAgentCommand(c, client);
                case "POST api/agent/add_agent_config_log":
                    return AddAgentLogs(c, client, "agent_config_logs", "updateLogs");
                case "POST api/agent/add_agent_command_log":
                    return AddAgentLogs(c, client, "agent_command_logs", "commandLogs");
                case "GET api/agent/get_password_rotations":
                    return GetPasswordRotations(c, client);
                case "POST api/agent/get_password_resets":
                    return GetPasswordResets(c, client);
                case "POST api/agent/send_temporary_passwords":
                    return SendTemporaryPasswords(c, client);
                case "POST api/agent/populate_windows_users":
                    return KeepForClient(c, client, "windows_users", (JArray)Parse(c.Form["users"]));
                case "POST api/agent/populate_locked_windows_users":
                    return KeepForClient(c, client, "locked_windows_users", (JArray)Parse(c.Form["users"]));
                case "POST api/agent/send_ou_structure":
                    if (c.Form["client_id"] != (string)client["id"])
                        return V1Error("The client id does not match the token");
                    return KeepForClient(c, client, "ou_structures", Parse(c.Form["ou_structure"]));
                case "POST api/agent/uploadLogs":
                    return UploadLogs(c, client);
                case "GET api/agent/get_stable_version":
                    return GetStableVersion(c);
            }
            return null;
        }

        #region authorization

        private JToken Authorize(Call c)
        {
            NameValueCollection f = c.Form;
            if (f["scope"] != "ad_agent")
                return V2Error(1005, "Invalid scope");
            if (f["app_token"] != (string)c.State["app_token"])
                return V2Error(1002, "Invalid app token");
            JObject client = Items(c, "clients").FirstOrDefault(x => (string)x["id"] == f["client_id"]);
            if (client == null || (string)client["key"] != f["legacy_key"] || (string)client["secret"] != f["legacy_secret"])
                return V2Error(1001, "Invalid key or secret");
            JObject organization = Organization(c, client);
            if ((string)organization["organization_key"] != f["organization_key"])
                return V2Error(1003, "Invalid organization key");

            if (string.IsNullOrEmpty((string)client["legacy_token"]))
                client["legacy_token"] = NewToken();
            var token = new JObject
            {
                ["client_id"] = client["id"],
                ["access_token"] = NewToken(),
                ["refresh_token"] = NewToken(),
                ["access_expires"] = Now((double)c.State["access_token_seconds"]),
                ["refresh_expires"] = Now((double)c.State["refresh_token_seconds"]),
            };
            List(c, "tokens").Add(token);
            c.Changed = true;
            return new JObject
            {
                ["success"] = true,
                ["code"] = 0,
                ["message"] = "Authorized",
                ["status"] = 1,
                ["legacy_token"] = client["legacy_token"],
                ["access_token"] = token["access_token"],
                ["refresh_token"] = token["refresh_token"],
                ["encrypted_passphrase"] = organization["encrypted_passphrase"],
                ["expiry_time"] = token["access_expires"],
                ["client_name"] = client["name"],
                ["organization_id"] = organization["id"],
            };
        }

        private JToken Refresh(Call c)
        {
            JObject token = Items(c, "tokens").FirstOrDefault(x => (string)x["refresh_token"] == c.Form["refresh_token"] && (string)x["access_token"] == c.Form["access_token"]);
            if (token == null)
                return V2Error(1009, "Invalid Refresh Token");
            if (IsPast(token["refresh_expires"]))
                return V2Error(1010, "Expired Refresh Token");
            token["access_token"] = NewToken();
            token["access_expires"] = Now((double)c.State["access_token_seconds"]);
            c.Changed = true;
            return new JObject
            {
                ["success"] = true,
                ["code"] = 0,
                ["message"] = "Token refreshed",
                ["access_token"] = token["access_token"],
                ["refresh_token"] = token["refresh_token"],
                ["expiry_time"] = token["access_expires"],
            };
        }

        /// <summary>
        /// The client of a valid, unexpired access token (x-access-token header), or an error reply.
        /// </summary>
        private JObject ClientByAccessToken(Call c, out JToken error)
        {
            error = null;
            string accessToken = c.Headers["x-access-token"];
            JObject token = Items(c, "tokens").FirstOrDefault(x => accessToken != null && (string)x["access_token"] == accessToken);
            if (token == null)
                error = V2Error(1007, "Invalid Token");
            else if (IsPast(token["access_expires"]))
                error = V2Error(1004, "Expired Token");
            return error == null ? Items(c, "clients").First(x => (string)x["id"] == (string)token["client_id"]) : null;
        }

        private JObject ClientByToken(Call c, string token)
        {
            return token == null ? null : Items(c, "clients").FirstOrDefault(x => (string)x["legacy_token"] == token);
        }

        private JObject Organization(Call c, JObject client)
        {
            return Items(c, "organizations").First(x => (string)x["id"] == (string)client["organization_id"]);
        }

        private bool PassphraseMatches(Call c, JObject client, NameValueCollection values)
        {
            JObject organization = Organization(c, client);
            return values["passphrase"] == (string)organization["organization_key"] && values["phrase"] == (string)organization["encrypted_passphrase"];
        }

        #endregion

        #region credentials

        private JToken GetPasswords(Call c, JObject client)
        {
            NameValueCollection q = c.Query;
            if (!PassphraseMatches(c, client, q))
                return V1Error("Your passphrase seems to be invalid");
            int page = int.Parse(q["page"]);
            int limit = int.Parse(q["limit"]);
            string state = q["state"];
            bool adOnly;
            bool.TryParse(q["ad_only"], out adOnly);

            // State "1" (active) also lists deactivated credentials ("0"), whose accounts the agent disables.
            var page_ = Credentials(c, client)
                .Where(x => (string)x["state_id"] == state || (state == "1" && (string)x["state_id"] == "0"))
                .Where(x => q["integration_type"] == null || (string)x["ad"] == q["integration_type"])
                .Where(x => !adOnly || ((string)x["ad"] ?? "0") != "0")
                .OrderBy(x => (long)x["id"])
                .Skip((page - 1) * limit).Take(limit);

            var results = new JObject();
            foreach (JObject credential in page_)
            {
                var item = (JObject)credential.DeepClone();
                item["client_name"] = client["name"];
                results[(string)credential["id"]] = item;
            }
            return new JObject
            {
                ["status"] = true,
                ["limit"] = limit,
                ["two_way_sync"] = client["two_way_sync"],
                ["results"] = results.Count == 0 ? (JToken)new JArray() : results,
            };
        }

        /// <summary>
        /// Keeps each credential's check result: UpdateFlag, FlagNote and the dates.
        /// </summary>
        private JToken UpdatePasswords(Call c, JObject client)
        {
            JObject posted = (JObject)Parse(c.Form["passwords"]);
            var updates = posted.Properties().Select(p => (JObject)p.Value).ToList();
            foreach (JObject update in updates)
            {
                if (Credential(c, client, Value(update, "Id")) == null)
                    return V1Error("Unknown credential " + Value(update, "Id"));
            }
            foreach (JObject update in updates)
            {
                JObject credential = Credential(c, client, Value(update, "Id"));
                credential["updateflag"] = update.GetValue("UpdateFlag", StringComparison.OrdinalIgnoreCase);
                credential["flagnote"] = update.GetValue("FlagNote", StringComparison.OrdinalIgnoreCase);
                credential["date_ad_check"] = update.GetValue("Date_ad_check", StringComparison.OrdinalIgnoreCase);
                credential["date_password_expires"] = update.GetValue("Date_password_expires", StringComparison.OrdinalIgnoreCase);
            }
            c.Changed = true;
            return new JObject { ["status"] = true, ["updated"] = updates.Count };
        }

        private JToken SavePasswordV2(Call c, string id)
        {
            JToken error;
            JObject client = ClientByAccessToken(c, out error);
            if (client == null)
                return error;
            NameValueCollection f = c.Form;
            int code;
            string message;
            JObject credential = Save(c, client, id, f["credentialTypeName"], f["credentialTypeId"], f["username"], f["password"], f["description"], f["ad"], f["domainName"], f["folderId"], f["date_password_expires"], f["initialize"], out code, out message);
            if (credential == null)
                return V2Error(code, message);
            return new JObject
            {
                ["success"] = true,
                ["code"] = 0,
                ["message"] = message,
                ["credential"] = new JObject
                {
                    ["id"] = credential["id"],
                    ["username"] = credential["username"],
                    ["password"] = credential["password"],
                    ["description"] = credential["description"],
                    ["credentialTypeName"] = credential["credential_name"],
                    ["credentialTypeId"] = credential["credential_id"],
                    ["folderId"] = long.TryParse((string)credential["folder_id"], out long folder) ? folder : 0,
                    ["adStatus"] = int.TryParse((string)credential["ad"], out int ad) ? ad : 0,
                    ["isActive"] = (string)credential["state_id"] == "1",
                },
            };
        }

        private JToken SavePasswordV1(Call c, JObject client)
        {
            NameValueCollection f = c.Form;
            if (!PassphraseMatches(c, client, f))
                return V1Error("Your passphrase seems to be invalid");
            if (f["client_id"] != (string)client["id"])
                return V1Error("The client id does not match the token");
            int code;
            string message;
            JObject credential = Save(c, client, f["id"], f["credential_name"], f["credential_id"], f["username"], f["password"], f["description"], f["ad"], f["domain_name"], f["folder_id"], null, f["initialize"], out code, out message);
            if (credential == null)
                return V1Error(message);
            var item = (JObject)credential.DeepClone();
            item["client_name"] = client["name"];
            return new JObject { ["status"] = true, ["message"] = message, ["results"] = new JArray(item) };
        }

        /// <summary>
        /// Creates (no id) or updates a credential of the client; null with code and message when refused.
        /// </summary>
        private JObject Save(Call c, JObject client, string id, string typeName, string typeId, string username, string password, string description, string ad,
            string domainName, string folderId, string passwordExpires, string initialize, out int code, out string message)
        {
            code = 0;
            JObject credential = null;
            if (!string.IsNullOrEmpty(id))
            {
                credential = Credential(c, client, id);
                if (credential == null)
                {
                    code = 1008;
                    message = "Credential not found";
                    return null;
                }
            }
            JObject type = Items(c, "credential_types").FirstOrDefault(x => string.IsNullOrEmpty(typeName) ? (string)x["id"] == typeId : (string)x["name"] == typeName);
            if (type == null || string.IsNullOrEmpty(username))
            {
                code = 1011;
                message = type == null ? "Unknown credential type" : "The username is empty";
                return null;
            }

            var values = new JObject
            {
                ["username"] = username,
                ["password"] = password,
                ["description"] = description,
                ["ad"] = ad,
                ["credential_id"] = type["id"],
                ["credential_name"] = type["name"],
                ["domain_name"] = Empty(domainName),
                ["folder_id"] = Empty(folderId),
                ["initialize"] = initialize == "1",
            };
            if (passwordExpires != null)
                values["date_password_expires"] = Empty(passwordExpires);

            if (credential != null && values.Properties().All(p => JToken.DeepEquals(credential[p.Name], p.Value)))
            {
                code = 69;
                message = "The credential is identical to the stored one; nothing to update (69)";
                return null;
            }
            if (credential == null || (string)credential["password"] != password)
                values["date_password_change"] = Now(0);
            values["date_change"] = Now(0);

            if (credential == null)
            {
                JArray credentials = List(c, "credentials");
                credential = new JObject { ["id"] = NextId(credentials), ["client_id"] = client["id"], ["state_id"] = "1" };
                credentials.Add(credential);
                message = "Credential created";
            }
            else
            {
                message = "Credential updated";
            }
            foreach (JProperty p in values.Properties())
                credential[p.Name] = p.Value;
            c.Changed = true;
            return credential;
        }

        private JToken AddLog(Call c, JObject client)
        {
            NameValueCollection f = c.Form;
            if (Credential(c, client, f["password_id"]) == null)
                return V1Error("Unknown password " + f["password_id"]);
            JArray logs = List(c, "logs");
            var log = new JObject
            {
                ["id"] = NextId(logs),
                ["client_id"] = client["id"],
                ["password_id"] = long.Parse(f["password_id"]),
                ["machine_name"] = f["machine_name"],
                ["service_name"] = f["service_name"],
                ["time"] = f["time"],
                ["message"] = f["message"],
                ["status"] = f["status"],
            };
            logs.Add(log);
            c.Changed = true;
            return new JObject { ["status"] = true, ["id"] = log["id"], ["message"] = "Log added" };
        }

        private JToken GetPasswordRotations(Call c, JObject client)
        {
            var due = Credentials(c, client).Where(x => (string)x["state_id"] == "1" && (int?)x["rotation_days"] > 0
                && (IsNull(x["date_password_change"]) || ParseTime(x["date_password_change"]).AddDays((int)x["rotation_days"]) <= DateTime.UtcNow));
            return new JObject
            {
                ["status"] = true,
                ["results"] = new JArray(due.Select(x => new JObject
                {
                    ["id"] = x["id"],
                    ["username"] = x["username"],
                    ["rotation_days"] = x["rotation_days"],
                    ["date_password_change"] = x["date_password_change"],
                })),
            };
        }

        /// <summary>
        /// The first pending reset of the client (one at a time).
        /// </summary>
        private JToken GetPasswordResets(Call c, JObject client)
        {
            if (!PassphraseMatches(c, client, c.Form))
                return V1Error("Your passphrase seems to be invalid");
            JObject next = Items(c, "password_resets").Where(x => (string)x["client_id"] == (string)client["id"] && (string)x["state"] == "pending").OrderBy(x => (long)x["id"]).FirstOrDefault();
            if (next == null)
                return new JObject { ["status"] = true, ["results"] = new JArray() };
            return new JObject
            {
                ["status"] = true,
                ["results"] = new JObject { ["reset"] = new JObject { ["id"] = next["id"], ["password_id"] = next["password_id"], ["username"] = next["username"] } },
            };
        }

        /// <summary>
        /// Closes the resets and keeps each temporary password as the credential's password.
        /// </summary>
        private JToken SendTemporaryPasswords(Call c, JObject client)
        {
            JArray users = (JArray)Parse(c.Form["users"]);
            JArray resets = List(c, "password_resets");
            foreach (JObject user in users)
            {
                JObject reset = resets.Cast<JObject>().FirstOrDefault(x => (string)x["client_id"] == (string)client["id"] && (string)x["id"] == Value(user, "Id"));
                if (reset == null)
                    return V1Error("Unknown password reset " + Value(user, "Id"));
                reset["state"] = "sent";
                reset["date_sent"] = Now(0);
                JObject credential = Credential(c, client, (string)reset["password_id"]);
                if (credential != null)
                {
                    credential["password"] = user.GetValue("Password", StringComparison.OrdinalIgnoreCase);
                    credential["date_password_change"] = Now(0);
                }
            }
            c.Changed = true;
            return new JObject { ["status"] = true };
        }

        #endregion

        #region agents

        /// <summary>
        /// The calling agent: by agent_id, else by client and host name; a new host is registered with
        /// the client's job list.
        /// </summary>
        private JObject Agent(Call c, JObject client)
        {
            JArray agents = List(c, "agents");
            string agentId = c.Query["agent_id"];
            JObject agent = agents.Cast<JObject>().FirstOrDefault(x => (string)x["client_id"] == (string)client["id"]
                && (agentId != null ? (string)x["id"] == agentId : (string)x["hostname"] == c.Query["hostname"]));
            if (agent == null && agentId == null)
            {
                agent = new JObject { ["id"] = NextId(agents), ["client_id"] = client["id"], ["hostname"] = c.Query["hostname"], ["date_registered"] = Now(0) };
                agents.Add(agent);
                JArray jobs = List(c, "agent_jobs");
                foreach (JObject job in client["agent_jobs"] ?? new JArray())
                {
                    var agentJob = (JObject)job.DeepClone();
                    agentJob["id"] = NextId(jobs);
                    agentJob["agent_id"] = agent["id"];
                    jobs.Add(agentJob);
                }
            }
            if (agent != null)
            {
                agent["local_ip"] = c.Query["local_ip"];
                agent["version"] = c.Query["identifier"];
                agent["agent_os"] = c.Query["agent_os"];
                agent["last_seen"] = Now(0);
                c.Changed = true;
            }
            return agent;
        }

        private JToken GetAgentJobs(Call c, JObject client)
        {
            JObject agent = Agent(c, client);
            if (agent == null)
                return V1Error("Unknown agent");
            return new JArray(Items(c, "agent_jobs").Where(x => (string)x["agent_id"] == (string)agent["id"]));
        }

        /// <summary>
        /// The oldest queued command for this agent (or for any agent of the client); it is then delivered.
        /// </summary>
        private JToken GetNextAgentCommand(Call c, JObject client)
        {
            JObject agent = Agent(c, client);
            if (agent == null)
                return V1Error("Unknown agent");
            JObject command = Items(c, "agent_commands").Where(x => (string)x["client_id"] == (string)client["id"] && (string)x["state"] == "queued"
                && (IsNull(x["agent_id"]) || (string)x["agent_id"] == (string)agent["id"])).OrderBy(x => (long)x["id"]).FirstOrDefault();
            if (command == null)
                return new JObject { ["status"] = true, ["results"] = new JArray() };
            command["state"] = "delivered";
            command["agent_id"] = agent["id"];
            c.Changed = true;
            return new JObject
            {
                ["status"] = true,
                ["results"] = new JObject { ["id"] = command["id"], ["agent_id"] = command["agent_id"], ["command"] = command["command"], ["parameters"] = command["parameters"], ["date_created"] = command["date_created"] },
            };
        }

        /// <summary>
        /// Keeps the posted logs; a command log also closes its command.
        /// </summary>
        private JToken AddAgentLogs(Call c, JObject client, string listName, string field)
        {
            JArray logs = List(c, listName);
            foreach (JObject log in Parse(c.Form[field]))
            {
                log["client_id"] = client["id"];
                log["time"] = Now(0);
                logs.Add(log);
                JObject command = Items(c, "agent_commands").FirstOrDefault(x => listName == "agent_command_logs" && (string)x["client_id"] == (string)client["id"] && (string)x["id"] == Value(log, "Command_Id"));
                if (command != null)
                    command["state"] = (bool)log.GetValue("Success", StringComparison.OrdinalIgnoreCase) ? "done" : "failed";
            }
            c.Changed = true;
            return new JObject { ["status"] = true };
        }

        private JToken KeepForClient(Call c, JObject client, string name, JToken value)
        {
            if (c.State[name] == null)
                c.State[name] = new JObject();
            c.State[name][(string)client["id"]] = value;
            c.Changed = true;
            return new JObject { ["status"] = true };
        }

        /// <summary>
        /// Keeps the uploaded file (multipart/form-data, one part) under uploads/ beside the state.
        /// </summary>
        private JToken UploadLogs(Call c, JObject client)
        {
            int at = c.ContentType.IndexOf("boundary=");
            if (!c.ContentType.StartsWith("multipart/form-data") || at < 0)
                return new JObject { ["success"] = false, ["message"] = "Expected multipart/form-data" };
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string body = latin1.GetString(c.Body);
            string boundary = "--" + c.ContentType.Substring(at + "boundary=".Length).Trim('"');
            int headEnd = body.IndexOf("\r\n\r\n", body.IndexOf(boundary));
            int tail = body.LastIndexOf("\r\n" + boundary + "--");
            Match name = Regex.Match(body.Substring(0, Math.Max(headEnd, 0)), "filename=\"([^\"]+)\"");
            if (headEnd < 0 || tail < headEnd || !name.Success)
                return new JObject { ["success"] = false, ["message"] = "Malformed upload" };

            string fileName = Path.GetFileName(name.Groups[1].Value);
            string relative = Path.Combine("uploads", (string)client["id"], fileName);
            string target = Path.Combine(Path.GetDirectoryName(statePath), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            byte[] data = latin1.GetBytes(body.Substring(headEnd + 4, tail - headEnd - 4));
            File.WriteAllBytes(target, data);
            List(c, "uploads").Add(new JObject { ["client_id"] = client["id"], ["file"] = relative, ["size"] = data.Length, ["time"] = Now(0) });
            c.Changed = true;
            return new JObject { ["success"] = true, ["message"] = "Uploaded " + fileName };
        }

        /// <summary>
        /// A newer stable version than the client's answers with the URL of its zip.
        /// </summary>
        private JToken GetStableVersion(Call c)
        {
            Version current = Version.Parse(c.Query["client_version"]);
            JObject newest = Items(c, "versions").Where(x => (bool)x["stable"]).OrderByDescending(x => Version.Parse((string)x["version"])).FirstOrDefault();
            if (newest == null || Version.Parse((string)newest["version"]) <= current)
                return new JObject { ["status"] = true, ["version"] = newest?["version"], ["message"] = "The agent is up to date" };
            return new JObject
            {
                ["status"] = true,
                ["version"] = newest["version"],
                ["url"] = string.Format("http://{0}/downloads/{1}", c.Host, Path.GetFileName((string)newest["file"])),
            };
        }

        /// <summary>
        /// The zip of a listed version, from beside the state file.
        /// </summary>
        private byte[] Download(Call c, string name)
        {
            JObject version = Items(c, "versions").FirstOrDefault(x => Path.GetFileName((string)x["file"] ?? "") == name);
            string path = version == null ? null : Path.Combine(Path.GetDirectoryName(statePath), (string)version["file"]);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private JToken SendError(Call c)
        {
            JToken error;
            JObject client = ClientByAccessToken(c, out error);
            if (client == null)
                return error;
            if (c.Form["appToken"] != (string)c.State["app_token"])
                return V2Error(1002, "Invalid app token");
            JToken payload;
            try
            {
                payload = Parse(c.Form["payload"]);
            }
            catch (Exception)
            {
                payload = c.Form["payload"];
            }
            List(c, "errors").Add(new JObject { ["client_id"] = client["id"], ["message"] = c.Form["message"], ["payload"] = payload, ["time"] = Now(0) });
            c.Changed = true;
            return new JObject { ["success"] = true, ["code"] = 0, ["message"] = "Error received" };
        }

        #endregion

        #region helpers

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private static bool IsNull(JToken value)
        {
            return value == null || value.Type == JTokenType.Null;
        }

        private static JArray List(Call c, string name)
        {
            if (c.State[name] == null || c.State[name].Type != JTokenType.Array)
                c.State[name] = new JArray();
            return (JArray)c.State[name];
        }

        private static System.Collections.Generic.IEnumerable<JObject> Items(Call c, string name)
        {
            return List(c, name).Cast<JObject>();
        }

        private static System.Collections.Generic.IEnumerable<JObject> Credentials(Call c, JObject client)
        {
            return List(c, "credentials").Cast<JObject>().Where(x => (string)x["client_id"] == (string)client["id"]);
        }

        private static JObject Credential(Call c, JObject client, string id)
        {
            return Credentials(c, client).FirstOrDefault(x => id != null && (string)x["id"] == id);
        }

        private static string Value(JObject item, string name)
        {
            return (string)item.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static long NextId(JArray list)
        {
            return list.Count == 0 ? 1 : list.Max(x => (long)x["id"]) + 1;
        }

        private static string Empty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static string Now(double seconds)
        {
            return DateTime.UtcNow.AddSeconds(seconds).ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseTime(JToken time)
        {
            return DateTime.ParseExact((string)time, TimeFormat, CultureInfo.InvariantCulture);
        }

        private static bool IsPast(JToken time)
        {
            return ParseTime(time) <= DateTime.UtcNow;
        }

        private static string NewToken()
        {
            byte[] bytes = new byte[20];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static JObject V1Error(string message)
        {
            return new JObject { ["status"] = false, ["error"] = message, ["message"] = message, ["errors"] = new JArray(new JObject { ["error_text"] = message }) };
        }

        private static JObject V2Error(int code, string message)
        {
            return new JObject { ["success"] = false, ["code"] = code, ["message"] = message };
        }

        #endregion
    }
}
