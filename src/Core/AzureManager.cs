using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace SyncAzureCloud.Core
{
    class AzureManager
    {

        private ConfigManager cm;
        public AzureManager(ConfigManager cm)
        {
            this.cm = cm;
        }

        private RestClient InitConfigRequest(string baseUrl)
        {
            cm.logger.log("DEBUG", "start Azm-InitConfigRequest");
            try
            {
                // ThrowOnAnyError makes Execute throw on transport or HTTP failures instead of
                // only setting fields on the response, which is why the callers catch
                // HttpRequestException. MaxTimeout is in milliseconds: 20000 gives 20 seconds.
                return new RestClient(new RestClientOptions(baseUrl)
                {
                    ThrowOnAnyError = true,
                    MaxTimeout = 20000
                });
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "InitConfigRequest: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                // The original exception is logged here and then replaced by an empty Exception,
                // so callers see no message or inner cause.
                throw new Exception();
            }
        }

        /// <summary>
        /// Este método obtiene los datos de autenticación de una conexión específica (idName) desde la configuración.
        /// </summary>
        /// <param name="idName">Identificador de la conexión (ej. "azure-proc")</param>
        /// <returns>Un diccionario con los valores tenant, clientID y clientSec.</returns>
        private Dictionary<string, string> GetAuthData(string idName)
        {
            cm.logger.log("DEBUG", "start Azm-GetAuthData");
            Dictionary<string, string> authData = new Dictionary<string, string>();
            foreach (var conn in cm.CONNECTIONS.Connections)
            {
                if (conn.NAME == idName)
                {
                    authData.Add("tenant", (string)conn.TENANT_ID);
                    authData.Add("clientID", (string)conn.CLIENT_ID);
                    authData.Add("clientSec", (string)conn.CLIENT_SECRET);
                    break;
                }
            }
            return authData;
        }

        /// <summary>
        /// Este método utiliza el idName para recuperar las credenciales correctas de la conexión indicada.
        /// </summary>
        /// <param name="idName">Identificador de la conexión</param>
        /// <returns>Un Bearer token con los permisos necesarios</returns>
        public string GetAccessToken(string idName)
        {
            cm.logger.log("DEBUG", "start Azm-GetAccessToken");
            try
            {
                RestClient client = InitConfigRequest(cm.CLIENT_TOKEN);

                // Obtenemos los datos de autenticación específicos para este idName
                Dictionary<string, string> authData = GetAuthData(idName);

                // The path is relative to cm.CLIENT_TOKEN and builds "{tenant}/oauth2/token". The
                // client-credentials grant below is sent form-encoded.
                RestRequest request = new RestRequest(authData["tenant"] + "/oauth2/token", Method.Post);

                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
                request.AddParameter("client_id", authData["clientID"], ParameterType.GetOrPost);
                request.AddParameter("client_secret", authData["clientSec"], ParameterType.GetOrPost);
                request.AddParameter("resource", cm.CLIENT_RESOURCES, ParameterType.GetOrPost);

                dynamic tokenResponse = JsonConvert.DeserializeObject(client.Execute(request).Content);
                // If the token response has no access_token field, this evaluates to null and is
                // returned as if it were a token.
                String bearerToken = tokenResponse.access_token;
                cm.logger.log("INFO", "Token obtained");
                return bearerToken;
            }
            catch (KeyNotFoundException)
            {
                cm.logger.log("ERROR", "GetAccessToken: the identity name: " + idName + " is not found in azureconnections.config ");
                return null;
            }
            catch (HttpRequestException fail)
            {
                cm.logger.log("ERROR", "GetAccessToken: status code BadRequest :" + fail);
                return null;
            }

            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetAccessToken: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                return null;
            }
        }

        /// <summary>
        /// Esta función se encarga de recorrer los resultados de todas las paginaciones de un recurso y juntarlos todos en un único fichero
        /// </summary>
        /// <param name="initialUrl">Es la uri de la llamada para obtener los datos</param>
        /// <param name="bearerToken">El token bearer que permite autenticar a az para realizar el request</param>
        /// <param name="subscriptionId">ID de la suscripción</param>
        /// <returns></returns>
        public string GetAllPaginatedElements(string initialUrl, string bearerToken, string subscriptionId)
        {
            cm.logger.log("DEBUG", "start Azm-GetAllPaginatedElements");
            JArray allValues = new JArray();
            string currentUrl = initialUrl;

            while (!string.IsNullOrEmpty(currentUrl))
            {
                cm.logger.log("DEBUG", "Consultando página de recursos: " + currentUrl);
                string response = GetResponse(currentUrl, bearerToken, subscriptionId);

                // A null from GetResponse (not found or empty body) ends paging, and the pages
                // gathered so far are returned. An error status or a failed request throws out of
                // here instead, so a failure on page 3 does not yield pages 1 and 2 as if complete.
                if (string.IsNullOrEmpty(response) || response == "{}")
                {
                    cm.logger.log("DEBUG", "Fin de la recolección o respuesta vacía.");
                    break;
                }

                JObject json = JObject.Parse(response);
                JArray pageValues = json["value"] as JArray;

                if (pageValues != null)
                {
                    foreach (var item in pageValues)
                    {
                        allValues.Add(item);
                    }
                }
                else
                {
                    // A response without a "value" array is a single object, such as one
                    // subscription; it is wrapped as one element so callers always get {"value":
                    // [...]}.
                    allValues.Add(json);
                }

                // Both "nextLink" and "@odata.nextLink" are checked because paged responses can
                // name the continuation link either way. The loop ends when neither is present or
                // the value is empty.
                currentUrl = json["nextLink"]?.ToString() ?? json["@odata.nextLink"]?.ToString();
            }

            JObject consolidatedResult = new JObject();
            consolidatedResult["value"] = allValues;

            // The result is always a JSON object with a "value" array, even when nothing was
            // collected: {"value": []}.
            return consolidatedResult.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Esta función se encarga de hacer una sola llamada
        /// </summary>
        /// <param name="requestvalue">Es la uri de la llamada para obtener los datos</param>
        /// <param name="bearerToken">El token bearer que permite autenticar a az para realizar el request</param>
        /// <param name="subscriptionId">ID de la suscripción</param>
        /// <returns></returns>
        private string GetResponse(string requestvalue, string bearerToken, string subscriptionId)
        {
            cm.logger.log("DEBUG", "start Azm-GetResponse");
            try
            {
                var client = InitConfigRequest(cm.CLIENT_RESOURCES);

                RestRequest request = new RestRequest(requestvalue, Method.Get);
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                RestResponse response = client.Execute(request);
                var code = response.StatusCode.ToString();

                // NotFound is tested first and returns null, so a missing resource ends paging
                // quietly instead of being logged as an error.
                if (code == "NotFound")
                {
                    cm.logger.log("DEBUG", "GetResponse - Request: " + requestvalue);
                    cm.logger.log("DEBUG", "GetResponse: " + response.Content);
                    return null;
                }
                else if (response != null && response.Content != "{}" && response.IsSuccessStatusCode)
                {
                    return response.Content;
                }
                else if (!response.IsSuccessStatusCode)
                {
                    // An error status, such as throttling, forbidden or a server error, fails the
                    // request through the catch below.
                    throw new HttpRequestException("GetResponse: response error code: " + code);
                }
                else
                {
                    if (response.Content == "{}")
                    {
                        cm.logger.log("DEBUG", "GetResponse: the answer is {}");
                    }
                    return null;
                }
            }
            catch (HttpRequestException badReq)
            {
                cm.logger.log("ERROR", "GetResponse: request failed for subscriptionID: " + subscriptionId + " - " + badReq);
                cm.logger.log("ERROR", "GetResponse - Request for subscriptionID (" + subscriptionId + ") with requestvalue:" + requestvalue);
                throw;
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetResponse General Error : " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                // Other failures are rethrown after logging too, so they escape
                // GetAllPaginatedElements and abort the whole collection. "throw e" resets the
                // stack trace; it is recorded in the log line above.
                throw e;
            }
        }

        /// <summary>
        /// funcion que se encarga de recibir un json con datos y devolver únicamente una lista de un atributo concreto
        /// </summary>
        /// <param name="response">es el json de datos</param>
        /// <param name="path">path es el atributo elegido para crear la lista, lo empleamos para indicar sus datos hermanos (id completo)</param>
        /// <returns></returns>
        private List<string> MakeElementsListForOneAttribute(string response, string path)
        {
            cm.logger.log("DEBUG", "start Azm-MakeElementsListForOneAttribute");
            List<string> listElements = new List<string>();

            if (!string.IsNullOrEmpty(response))
            {
                var jsonResponse = JObject.Parse(response);

                JToken itemValues = jsonResponse["value"];
                if (itemValues != null)
                {
                    foreach (JToken item in itemValues)
                    {
                        // path is applied as a JSONPath under each item. Items without that token
                        // are skipped, so the list can be shorter than the number of items.
                        JToken itemValue = item.SelectToken("$." + path);
                        if (itemValue != null)
                        {
                            listElements.Add(itemValue.ToString());
                        }
                    }
                }
            }
            return listElements;
        }


        public List<string> GetResourcesList(string bearerToken, string subscriptionId, string resourceType, string path)
        {
            cm.logger.log("DEBUG", "start Azm-GetResourcesList");
            try
            {
                // Stays null when resourceType or path is null, so callers can get null as well as
                // an empty list.
                List<string> resources = null;

                if (resourceType != null && path != null)
                {
                    // Throws KeyNotFoundException when resourceType has no API version configured;
                    // it is logged and rethrown below.
                    var apiVersion = cm.API_VERSIONS[resourceType];
                    string requestValue = "";

                    if (resourceType == "Microsoft.Resources/resourceGroups")
                    {
                        requestValue = "subscriptions/" + subscriptionId + "/resourceGroups?api-version=" + apiVersion;
                    }
                    else if (resourceType == "subscriptions")
                    {
                        requestValue = "subscriptions?api-version=" + apiVersion;
                    }
                    else
                    {
                        requestValue = "subscriptions/" + subscriptionId + "/providers/" + resourceType + "?api-version=" + apiVersion;
                    }

                    var response = GetAllPaginatedElements(requestValue, bearerToken, subscriptionId);

                    if (!string.IsNullOrEmpty(response))
                    {
                        resources = MakeElementsListForOneAttribute(response, path);
                    }

                }
                return resources;
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetResourcesList: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                throw e;
            }
        }

        /// <summary>
        /// Obtiene los parámetros de filtrado para una conexión concreta identificándola por su NAME.
        /// </summary>
        /// <param name="idName">El identificador de la conexión (ej. azure-proc)</param>
        private FilterSettings GetSubscriptionFilterData(string idName)
        {
            cm.logger.log("DEBUG", "start GetSubscriptionFilterData to: " + idName);
            // Defaults to mode "None" with no values, meaning no filtering, when the connection is
            // missing or has no filter settings.
            FilterSettings settings = new FilterSettings { Mode = "None", Values = new List<string>() };

            foreach (var conn in cm.CONNECTIONS.Connections)
            {
                // 1. Verificamos que los datos bajados coincidan con el nombre de conexión solicitado
                if (conn.NAME == idName)
                {
                    // 2. Extraemos el modo de filtrado
                    settings.Mode = (string)conn.FILTER_SUBSCRIPTION_MODE ?? "None";

                    // 3. Volcamos los valores cuando vienen como lista JSON
                    if (conn.FILTER_SUBSCRIPTION_VALUES == null)
                    {
                        break;
                    }

                    JArray filterValues = conn.FILTER_SUBSCRIPTION_VALUES as JArray;
                    if (filterValues == null)
                    {
                        break;
                    }

                    settings.Values = filterValues.Select(value => value.ToString()).ToList();
                    break; // Salimos del bucle cuando encontramos el idName correcto
                }
            }

            return settings;
        }


        /// <summary>
        /// Esta función se encarga de obtener los datos del api call de subscriptionsId y extrae la lista con los id's para así 
        /// recorrer posteriormente todos los recursos asociados a ella.
        /// </summary>
        /// <param name="bearerToken">Es el token de registro necesario para realizar la consulta</param>
        /// <param name="path">Es el atributo que se extrae de cada suscripción</param>
        /// <param name="idName">Identificador de la conexión</param>
        /// <returns></returns>
        public List<string> GetSubscriptionsIdList(string bearerToken, string path, string idName)
        {
            cm.logger.log("DEBUG", "start GetSubscriptionsIdList");
            try
            {
                // 1. Obtenemos la configuración de filtrado para ESTA conexión específica (azure-proc o azure-preproc)
                var filterData = GetSubscriptionFilterData(idName);

                List<string> keywords = filterData.Values;
                string mode = filterData.Mode;

                // 2. Preparamos la llamada a Azure
                var resource = "subscriptions";
                var apiVersion = cm.API_VERSIONS[resource];
                string requestValue = "subscriptions?api-version=" + apiVersion;

                List<string> subscriptionsList = new List<string>();

                // Obtenemos TODOS los datos paginados de la cuenta (Get All)
                // Pasamos una cadena vacía como subscriptionId porque estamos obteniendo el recurso global "subscriptions"
                string rawResponse = GetAllPaginatedElements(requestValue, bearerToken, "");

                if (!string.IsNullOrEmpty(rawResponse))
                {
                    // 3. Procesamos y filtramos el JSON consolidado
                    string filteredResponse = ProcessFiltering(rawResponse, keywords, mode);

                    // 4. Extraemos del listado final solo el campo que necesitamos (ej. subscriptionId)
                    subscriptionsList = MakeElementsListForOneAttribute(filteredResponse, path);
                }

                return subscriptionsList;
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetSubscriptionsIdList: " + e.Message + " | " + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Recorre el JSON de Azure y elimina los elementos que no cumplen los criterios.
        /// </summary>
        private string ProcessFiltering(string jsonResponse, List<string> keywords, string mode)
        {
            if (mode.Equals("None", StringComparison.OrdinalIgnoreCase))
                return jsonResponse;

            // An allow list with no keywords would reject every subscription, so this returns an
            // empty "value" array straight away instead of walking the items.
            if (mode.Equals("Whitelist", StringComparison.OrdinalIgnoreCase) && keywords.Count == 0)
            {
                return "{\"value\": []}";
            }

            try
            {
                JObject root = JObject.Parse(jsonResponse);
                JArray items = (JArray)root["value"];

                if (items != null)
                {                    
                    // Iterating from the last index down lets RemoveAt(i) drop an item without
                    // shifting the indices of items not yet visited; a forward loop would skip the
                    // element after each removal.
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        var item = items[i];
                        string quotaId = "";

                        if (item["subscriptionPolicies"] != null && item["subscriptionPolicies"]["quotaId"] != null)
                        {
                            quotaId = item["subscriptionPolicies"]["quotaId"].ToString();
                        }
                        
                        bool match = false;
                        foreach (string key in keywords)
                        {
                            // Matching is a case-insensitive substring test on quotaId, so a
                            // keyword such as "MSDN" matches any quota id that contains it. A
                            // subscription with no subscriptionPolicies.quotaId keeps quotaId as
                            // "", which matches no non-empty keyword: it is removed under
                            // Whitelist and kept under Blacklist.
                            if (quotaId.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                match = true;
                                break;
                            }
                        }

                        // A mode other than None, Whitelist or Blacklist reaches this loop but
                        // removes nothing, so the list comes back unfiltered, re-serialized
                        // without indentation.
                        if (mode.Equals("Whitelist", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!match) items.RemoveAt(i);
                        }
                        else if (mode.Equals("Blacklist", StringComparison.OrdinalIgnoreCase))
                        {
                            if (match) items.RemoveAt(i);
                        }
                    }
                }

                return JsonConvert.SerializeObject(root);
            }
            catch (Exception e)
            {
                // On a parse or cast failure the unfiltered input is returned, so a bad response
                // lets every subscription through instead of none.
                cm.logger.log("WARNING", "Error en ProcessFiltering: " + e.Message);
                return jsonResponse;
            }
        }

        /// <summary>
        /// Esta función se encarga de decidir la url para obtener recursos simples en funcion de la resourceType
        /// para luego realizar la consulta y recoger todos los datos.
        /// </summary>
        /// <param name="resourceType">Hace referencia al tipo de recurso</param>
        /// <param name="bearerToken">Es el token de registro necesario para realizar la consulta</param>
        /// <param name="subscriptionId">Es la variable que indica a que subscripción de azure se le hace la consulta</param>
        public string GetSimpleResourcesResponse(string resourceType, string bearerToken, string subscriptionId)
        {
            cm.logger.log("DEBUG", "start Azm-GetSimpleResourcesResponse");
            try
            {
                string requestValue = "";

                var apiVersion = cm.API_VERSIONS[resourceType];
                if (resourceType == "Microsoft.Resources/resourceGroups")
                {
                    requestValue = "subscriptions/" + subscriptionId + "/resourcegroups/?api-version=" + apiVersion;
                }
                else if (resourceType == "Microsoft.Management/managementGroups")
                {
                    requestValue = "providers/Microsoft.Management/managementGroups?api-version=" + apiVersion;
                }
                else if (resourceType == "subscriptions")
                {
                    // Unlike the other branches, this path starts with "/". It fetches a single
                    // subscription, so GetAllPaginatedElements wraps it as the only element of
                    // "value".
                    requestValue = "/subscriptions/" + subscriptionId + "?api-version=" + apiVersion;
                }
                else
                {
                    requestValue = "subscriptions/" + subscriptionId + "/providers/" + resourceType + "?api-version=" + apiVersion;
                }

                return GetAllPaginatedElements(requestValue, bearerToken, subscriptionId);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetSimpleResourcesResponse: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                throw e;
            }
        }

        /// <summary>
        /// Esta función se encarga de decidir la url para obtener los recursos en funcion de su tipo
        /// para luego realizar la consulta y recoger todos los datos de manera paginada.
        /// Ej de request_structure = "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]/*/default/*"
        /// Ej de request_structure = "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]/*"
        /// Ej de request_structure = "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]"
        /// </summary>
        public string GetGroupedResourcesResponse(string bearerToken, string subscriptionId, string resourceGroupName, string resourceType, string azure_nested_list, string nestedResourceName, string request_structure)
        {
            cm.logger.log("DEBUG", "start Azm-GetGroupedResourcesResponse");
            string apiVersion;
            string requestValue = "";
            try
            {
                // When resourceType is empty, the API version is looked up by azure_nested_list
                // instead. The error message below still prints resourceType.
                var request_type = string.IsNullOrEmpty(resourceType) ? azure_nested_list : resourceType;
                apiVersion = cm.API_VERSIONS[request_type];
            }
            catch (KeyNotFoundException knfe)
            {
                cm.logger.log("ERROR", "GetGroupedResourcesResponse: The resource: '" + resourceType + "' is not found in internal.config");
                throw knfe;
            }
            try
            {
                if (request_structure == "subscriptions/resourceGroups/providers")
                {
                    requestValue = "subscriptions/" + subscriptionId + "/resourceGroups/" + resourceGroupName + "/providers/" + azure_nested_list + "?api-version=" + apiVersion;
                }
                else if (request_structure == "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]/*/default/*")
                {
                    // resourceType must contain at least four '/'-separated segments here. For
                    // "a/b/c/d", segment2 is "c" and segment3 is "d", giving
                    // ".../{nestedResourceName}/c/default/d".
                    var doubleNested = resourceType.Split('/');
                    var segment2 = doubleNested[2];
                    var segment3 = doubleNested[3];
                    requestValue = "subscriptions/" + subscriptionId + "/resourceGroups/" + resourceGroupName + "/providers/" + azure_nested_list + "/" +
                        nestedResourceName + "/" + segment2 + "/default/" + segment3 + "?api-version=" + apiVersion;
                }
                else if (request_structure == "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]/*")
                {
                    // resourceType must contain at least three segments. For "a/b/c", the request
                    // ends in ".../{nestedResourceName}/c".
                    var simpleSecondNested = resourceType.Split('/')[2];
                    requestValue = "subscriptions/" + subscriptionId + "/resourceGroups/" + resourceGroupName + "/providers/" + azure_nested_list + "/" +
                        nestedResourceName + "/" + simpleSecondNested + "?api-version=" + apiVersion;
                }
                else if (request_structure == "subscriptions/resourceGroups/providers/[nested-list]/[nested-attribute]")
                {
                    requestValue = "subscriptions/" + subscriptionId + "/resourceGroups/" + resourceGroupName + "/providers/" + azure_nested_list + "/" +
                        nestedResourceName + "?api-version=" + apiVersion;
                }

                // If request_structure matches none of the cases above, requestValue stays "". The
                // paging loop then makes no request and returns {"value": []}.
                return GetAllPaginatedElements(requestValue, bearerToken, subscriptionId);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "GetGroupedResourcesResponse: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                throw e;
            }
        }



        /// <summary>
        /// Mode is compared case-insensitively against "None", "Whitelist" and "Blacklist". Values
        /// are substrings matched against each subscription's quotaId.
        /// </summary>
        public class FilterSettings
        {
            public string Mode { get; set; }
            public List<string> Values { get; set; }
        }
    }
}
