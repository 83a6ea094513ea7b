/*
 * Static data-access layer over Azure Cosmos DB for the app's groups (Hogar), movements (Gasto)
 * and users (Usuario). Two lazily created clients, one built with the read key and one with the
 * write key, are shared by every call; GetCosmosContainer picks one of them and maps each model
 * type to its own container in the same database. The basic create, replace, upsert, read, query
 * and delete helpers turn CosmosException into plain Exception, with a retry on id conflicts and a
 * readable message on not-found. The group workflows built on them (renaming members, duplicating
 * a group with an opening balance, replacing a placeholder member, invitations, acceptance and
 * confirmations) issue their writes one after another, so a failure partway leaves the earlier
 * writes stored and is reported through ValidacionHogar messages or a null result. Some workflows
 * also hand the stored result to App so its in-memory lists match the database.
 */
using CuentasClaras.Generales;
using CuentasClaras.Models;
using Microsoft.Azure.Cosmos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CuentasClaras.Services
{
    /// <summary>
    /// Every member is static, so the client fields below are shared by all callers in the process.
    /// </summary>
    class CosmosDb
    {
        /// <summary>
        /// The account comes from settings (COSMOS_ENDPOINT, COSMOS_READ_KEY, COSMOS_WRITE_KEY). The
        /// gateway mode talks to the service over its HTTPS REST API.
        /// </summary>
        private static readonly string Endpoint = Environment.GetEnvironmentVariable("COSMOS_ENDPOINT") ?? "https://cuentas-db.example:443/";
        /// <summary>
        /// Shared by both clients, so read and write traffic use the same connection mode.
        /// </summary>
        private static readonly CosmosClientOptions Opciones = new() { ConnectionMode = ConnectionMode.Gateway };

        /// <summary>
        /// Each client is created on the first call to its getter and reused after that; nothing
        /// resets it.
        /// </summary>
        private static CosmosClient cosmosReadClient;
        private static CosmosClient cosmosWriteClient;

        /// <summary>
        /// Builds the read client from COSMOS_READ_KEY, or from the fallback value when the
        /// variable is unset, on the first call only.
        /// </summary>
        private static CosmosClient GetCosmosReadClient()
        {
            if (cosmosReadClient == null)
            {
                cosmosReadClient = new CosmosClient(Endpoint, Environment.GetEnvironmentVariable("COSMOS_READ_KEY") ?? "<cosmos-read-key>", Opciones);
            }
            return cosmosReadClient;
        }

        /// <summary>
        /// Same lazy pattern as the read client, with COSMOS_WRITE_KEY; every method that changes
        /// data reaches this client through GetCosmosContainer(true).
        /// </summary>
        private static CosmosClient GetCosmosWriteClient()
        {
            if (cosmosWriteClient == null)
            {
                cosmosWriteClient = new CosmosClient(Endpoint, Environment.GetEnvironmentVariable("COSMOS_WRITE_KEY") ?? "<cosmos-write-key>", Opciones);
            }
            return cosmosWriteClient;
        }

        /// <summary>
        /// conWrite chooses the write client; the default false keeps reads on the read key. The
        /// container id comes from ConstCosmos.CollectionCosmosId&lt;T&gt;(), so Usuario, Hogar and
        /// Gasto each resolve to a separate container in ConstCosmos.DatabaseId.
        /// </summary>
        private static Container GetCosmosContainer<T>(bool conWrite = false)
        {
            var cosmosClient = conWrite ? GetCosmosWriteClient() : GetCosmosReadClient();
            return cosmosClient.GetContainer(ConstCosmos.DatabaseId, ConstCosmos.CollectionCosmosId<T>());
        }

        /// <summary>
        /// Treats only the 2xx range as success, e.g. 204 from a delete passes while 304 or 404 do
        /// not.
        /// </summary>
        private static bool IsSuccessStatusCode(HttpStatusCode statusCode)
        {
            int numericStatusCode = (int)statusCode;
            return numericStatusCode >= 200 && numericStatusCode <= 299;
        }

        /// <summary>
        /// Inserts a new item in the given partition and returns the stored copy. The item must not
        /// already exist, or the conflict branch below changes its Id.
        /// </summary>
        public static async Task<T> AgregarItem<T>(T item, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>(true).CreateItemAsync(item, new PartitionKey(partitionKey)).ConfigureAwait(false);
                return response.Resource;
            }
            catch (CosmosException ex)
            {
                // On a conflict, a fresh GUID id is assigned and the create is retried. The new id
                // is the partition key only where the id was. Any other failure is rewrapped with
                // the same message.
                if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    // Example: a Hogar stored with id "x" and partition key "x" gets a new GUID
                    // used for both, while a Gasto whose key is its group id keeps that group key.
                    // The retry repeats with another GUID for as long as conflicts continue.
                    bool claveEsId = partitionKey == item.Id;
                    item.Id = Guid.NewGuid().ToString();
                    return await CosmosDb.AgregarItem(item, claveEsId ? item.Id : partitionKey).ConfigureAwait(false);
                }
                // The original CosmosException stays available as InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Replaces the stored item whose id is item.Id in the given partition and returns the
        /// stored copy. Failures come out as exceptions, with not-found named after the model's
        /// display name from Utils.GetNombreVisibleModelo.
        /// </summary>
        public static async Task<T> ActualizarItem<T>(T item, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>(true).ReplaceItemAsync(item, item.Id, new PartitionKey(partitionKey)).ConfigureAwait(false);

                return response.Resource;
            }
            catch (CosmosException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new Exception("Item (" + Utils.GetNombreVisibleModelo<T>() + ") no encontrado", ex);
                }
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates or replaces the item in one call. Unlike AgregarItem, a conflict retry keeps the
        /// partition key as given and changes only the id.
        /// </summary>
        public static async Task<T> UpsertItem<T>(T item, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>(true).UpsertItemAsync(item, new PartitionKey(partitionKey)).ConfigureAwait(false);
                return response.Resource;
            }
            catch (CosmosException ex)
            {
                if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    item.Id = Guid.NewGuid().ToString();
                    return await CosmosDb.UpsertItem(item, partitionKey).ConfigureAwait(false);
                }
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Point read by id and partition key; a missing item throws with the model's display name
        /// instead of returning null.
        /// </summary>
        public static async Task<T> GetItem<T>(string id, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>().ReadItemAsync<T>(id, new PartitionKey(partitionKey)).ConfigureAwait(false);
                return response.Resource;
            }
            catch (CosmosException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new Exception("Item (" + Utils.GetNombreVisibleModelo<T>() + ") no encontrado", ex);
                }
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Separates three outcomes: found; not found (Encontrado and OtroErrorLectura both false);
        /// and a non-2xx response that did not throw (OtroErrorLectura true). Any other error is
        /// rethrown wrapped. GetEstadoHogar uses the flag to choose its message.
        /// </summary>
        public static async Task<ClasesAux.BaseModelEncontrado<T>> GetItemDetalleEncontrado<T>(string id, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>().ReadItemAsync<T>(id, new PartitionKey(partitionKey)).ConfigureAwait(false);
                if (IsSuccessStatusCode(response.StatusCode))
                {
                    return new ClasesAux.BaseModelEncontrado<T>() { BaseModel = response.Resource, Encontrado = true, OtroErrorLectura = false };
                }
                else
                {
                    return new ClasesAux.BaseModelEncontrado<T> { Encontrado = false, OtroErrorLectura = true };
                }
            }
            catch (CosmosException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    return new ClasesAux.BaseModelEncontrado<T>() { Encontrado = false, OtroErrorLectura = false };
                }
                else
                {
                    throw new Exception(ex.Message, ex);
                }
            }
            catch(Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// With no query text the iterator reads every item in the partition, one item per page
        /// because of MaxItemCount = 1. Users are stored with their Email as partition key, so
        /// callers pass an e-mail here to find a Usuario. An empty partition returns default, i.e.
        /// null.
        /// </summary>
        public static async Task<T> GetItemByPartitionKey<T>(string partitionKey) where T : BaseModel
        {
            var container = CosmosDb.GetCosmosContainer<T>();

            var query = container.GetItemQueryIterator<T>(
                requestOptions: new QueryRequestOptions { PartitionKey = new PartitionKey(partitionKey), MaxItemCount = 1 });

            T user = default;
            // Every page is read, and the value kept comes from the last page that held one.
            while (query.HasMoreResults)
            {
                var response = await query.ReadNextAsync().ConfigureAwait(false);
                user = response.FirstOrDefault() ?? user;
            }

            return user;
        }

        /// <summary>
        /// Deletes through the write client and reports whether the response was 2xx. A missing
        /// item counts as deleted, so a second delete of the same id also returns true. Any other
        /// CosmosException skips the filtered catch and is wrapped by the general one.
        /// </summary>
        public static async Task<bool> BorrarItem<T>(string id, string partitionKey) where T : BaseModel
        {
            try
            {
                var response = await GetCosmosContainer<T>(true).DeleteItemAsync<T>(id, new PartitionKey(partitionKey)).ConfigureAwait(false);
                return IsSuccessStatusCode(response.StatusCode);
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        public static async Task<T> GetItemById<T>(string idItem) where T : BaseModel
        {
            // Stays null when no item in any partition has this id.
            T itemEncontrado = null;
            // There is no partition key here, so the query runs across partitions and keeps the
            // match from the last page that held one.
            var query = GetCosmosContainer<T>().GetItemQueryIterator<T>(
                new QueryDefinition("SELECT * FROM c WHERE c.id = @IdItem")
                    .WithParameter("@IdItem", idItem), requestOptions: new QueryRequestOptions { MaxItemCount = 1 });

            // Iterate asynchronously over the results
            while (query.HasMoreResults)
            {
                var response = await query.ReadNextAsync().ConfigureAwait(false);
                itemEncontrado = response.FirstOrDefault() ?? itemEncontrado;
            }
            return itemEncontrado;
        }

        /// <summary>
        /// Reads the whole container across all partitions and collects every page into one list;
        /// with null request options the service chooses the page size.
        /// </summary>
        public static async Task<List<T>> GetAllItems<T>() where T : BaseModel
        {
            var items = new List<T>();
            var client = GetCosmosContainer<T>();
            var queryable = new QueryDefinition("SELECT * FROM c");
            FeedIterator<T> resultSet = client.GetItemQueryIterator<T>(
                queryable, requestOptions: null);
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                items.AddRange(response.Resource);
            }
            return items;
        }

        /// <summary>
        /// The caller's text becomes the WHERE clause exactly as written, so it must be valid
        /// Cosmos SQL over the alias c, for example "c.borrado = false".
        /// </summary>
        public static async Task<List<T>> GetItemsConCondicion<T>(string condicion) where T : BaseModel
        {
            var items = new List<T>();
            var client = GetCosmosContainer<T>();
            var queryable = new QueryDefinition("SELECT * FROM c WHERE " + condicion);
            FeedIterator<T> resultSet = client.GetItemQueryIterator<T>(
                queryable, requestOptions: null);
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                items.AddRange(response.Resource);
            }
            return items;
        }

        /// <summary>
        /// The list goes in as one array parameter, and ARRAY_CONTAINS keeps any document whose id
        /// appears in it. Ids with no document are simply absent, repeated ids do not repeat
        /// results, an empty list gives an empty result, and the order is the service's rather than
        /// the list's.
        /// </summary>
        public static async Task<List<T>> GetItemsByIds<T>(List<string> ids) where T : BaseModel
        {
            var items = new List<T>();
            var client = GetCosmosContainer<T>();
            var queryable = new QueryDefinition("SELECT * FROM c WHERE " + "ARRAY_CONTAINS(@IdsItems, c.id)").WithParameter("@IdsItems", ids);
            FeedIterator<T> resultSet = client.GetItemQueryIterator<T>(
                queryable, requestOptions: null);
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                items.AddRange(response.Resource);
            }
            return items;
        }

        /// <summary>
        /// Groups are read with their own id as partition key. The result is either Validado with
        /// the group, or a message for a deleted group, a missing group, or a failed read; Mensaje
        /// stays null on success.
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> GetEstadoHogar(string idHogar)
        {
            var validacion = new ClasesAux.ValidacionHogar { Validado = false };

            // Errors other than not-found are thrown by GetItemDetalleEncontrado and are not
            // turned into a message here.
            var encontrado = await CosmosDb.GetItemDetalleEncontrado<Hogar>(idHogar, idHogar).ConfigureAwait(false);
            if (encontrado.Encontrado)
            {
                Hogar hogar = encontrado.BaseModel;
                if (hogar.Borrado)
                {
                    validacion.Mensaje = "El grupo fue borrado.";
                }
                else
                {
                    validacion.Validado = true;
                    validacion.Hogar = hogar;
                }
            }
            else
            {
                validacion.Mensaje = encontrado.OtroErrorLectura ? "El grupo no pudo ser leído." : "El grupo no existe.";
            }
            return validacion;
        }

        /// <summary>
        /// Cross-partition query returning every group whose idsUsuarios array holds the user id,
        /// deleted or historic ones included, since no other filter is applied.
        /// </summary>
        public static async Task<List<Hogar>> GetHogaresUsuario(string idUsuario)
        {
            var hogares = new List<Hogar>();
            var client = GetCosmosContainer<Hogar>();

            var queryable = new QueryDefinition("SELECT * FROM c WHERE " + "ARRAY_CONTAINS(c.idsUsuarios, @idUsuario)").WithParameter("@idUsuario", idUsuario);
            FeedIterator<Hogar> resultSet = client.GetItemQueryIterator<Hogar>(
                queryable, requestOptions: null);
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                hogares.AddRange(response.Resource);
            }
            return hogares;
        }

        /// <summary>
        /// Runs only inside the group's partition. The third ARRAY_CONTAINS argument enables
        /// partial matching, so an element of pagos matches when its idUsuario equals the
        /// parameter, whatever its other fields. Only pagos are checked, and the loop stops at the
        /// first page holding a match.
        /// </summary>
        public static async Task<bool> UsuarioEstaEnGastosHogar(string idHogar, string idUsuario)
        {
            bool esta = false;
            var client = GetCosmosContainer<Gasto>();

            var queryable = new QueryDefinition("SELECT * FROM c" +
                " WHERE " + "ARRAY_CONTAINS(c.pagos, { 'idUsuario': @idUsuario }, true)")
                .WithParameter("@idUsuario", idUsuario);
            FeedIterator<Gasto> resultSet = client.GetItemQueryIterator<Gasto>(
                queryable, requestOptions: new QueryRequestOptions() { PartitionKey = new PartitionKey(idHogar), MaxItemCount = 1 });
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                if (response.Resource.Any())
                {
                    esta = true;
                    break;
                }
            }
            return esta;
        }

        /// <summary>
        /// Renames a member in the group, then in every movement of that group that mentions the
        /// member as payer or beneficiary. The group is saved first; movements are then saved one
        /// at a time, and the first failed one stops the loop with its id in Mensaje while earlier
        /// ones stay updated.
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> CambiarNombreUsuarioEnHogar(ClasesAux.UsuarioIdNombre usuarioIdNombre, Hogar hogar)
        {
            var validacionHogar = new ClasesAux.ValidacionHogar { Validado = true };

            // NombresUsuarios is indexed in step with IdsUsuarios, so position i of one names the
            // member at position i of the other.
            for (int i = 0; i < hogar.IdsUsuarios.Count; i++)
            {
                if (hogar.IdsUsuarios[i] == usuarioIdNombre.Id)
                {
                    hogar.NombresUsuarios[i] = usuarioIdNombre.Nombre;
                }
            }

            Hogar hogarActualizado = await CosmosDb.ActualizarItem(hogar, hogar.Id).ConfigureAwait(false);
            if (hogarActualizado == null)
            {
                validacionHogar.Validado = false;
                validacionHogar.Mensaje = "Actualización del nombre del integrante en el grupo '" + hogar.Nombre + "'";
            }
            else
            {
                validacionHogar.Hogar = hogarActualizado;
            }

            if (validacionHogar.Validado)
            {
                var gastos = new List<Gasto>();
                var client = GetCosmosContainer<Gasto>();
                // The OR of two partial matches returns a movement once even when the member
                // appears in both pagos and beneficios.
                var queryable = new QueryDefinition("SELECT * FROM c" +
                    " WHERE " + "ARRAY_CONTAINS(c.pagos, { 'idUsuario': @idUsuario }, true) OR " +
                    "ARRAY_CONTAINS(c.beneficios, { 'idUsuario': @idUsuario }, true)")
                    .WithParameter("@idUsuario", usuarioIdNombre.Id);
                FeedIterator<Gasto> resultSet = client.GetItemQueryIterator<Gasto>(
                    queryable, requestOptions: new QueryRequestOptions() { PartitionKey = new PartitionKey(hogar.Id) });
                while (resultSet.HasMoreResults)
                {
                    var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                    gastos.AddRange(response.Resource);
                }
                foreach (var gasto in gastos)
                {
                    for (int i = 0; i < gasto.Pagos.Count; i++)
                    {
                        if (gasto.Pagos[i].IdUsuario == usuarioIdNombre.Id)
                        {
                            gasto.Pagos[i].NombreUsuario = usuarioIdNombre.Nombre;
                        }
                    }

                    for (int i = 0; i < gasto.Beneficios.Count; i++)
                    {
                        if (gasto.Beneficios[i].IdUsuario == usuarioIdNombre.Id)
                        {
                            gasto.Beneficios[i].NombreUsuario = usuarioIdNombre.Nombre;
                        }
                    }

                    // Each movement is written back in the group's partition, and the stored copy
                    // is then passed to App.ActualizarGasto_IdsHogaresGastos.
                    var gastoActualizado = await CosmosDb.ActualizarItem(gasto, hogar.Id).ConfigureAwait(false);
                    if (gastoActualizado == null)
                    {
                        validacionHogar.Validado = false;
                        validacionHogar.Mensaje = "Actualización del nombre del integrante en el movimiento '" + gasto.Id + "'";
                        break;
                    }
                    App.ActualizarGasto_IdsHogaresGastos(gastoActualizado);
                }
            }
            return validacionHogar;
        }

        /// <summary>
        /// Members whose Email equals the group id are the group's own placeholder members. Each
        /// one gets a new placeholder Usuario with the same name in the new group, whose id is its
        /// Email and partition key. Other members keep their ids. IdsUsuarios therefore keeps one
        /// entry per member found, in the current group's order, matching its NombresUsuarios.
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> CrearDuplicadoHogarSinMovimientos(Hogar hogarActual, string nombreNuevoHogar)
        {
            // Mensaje stays null unless the group insert below throws.
            var validacion = new ClasesAux.ValidacionHogar { Validado = false };

            // These users come back in the service's order; the OrderBy below puts them back in
            // the order of the current group's IdsUsuarios.
            var usuariosAuxMadre = await CosmosDb.GetItemsByIds<Usuario>(hogarActual.IdsUsuarios).ConfigureAwait(false);

            List<string> IdsUsuariosNuevoHogar = new();
            // IdsUsuariosNuevoHogar is the same list instance as hogarNuevo.IdsUsuarios, so the
            // Adds in the loop fill the new group directly. hogarNuevo.Id is read before the group
            // is stored, as the placeholders' Email and partition key.
            var hogarNuevo = new Hogar()
            {
                Historico = false,
                Nombre = nombreNuevoHogar,
                Descripcion = hogarActual.Descripcion,
                BeneficiosRep = hogarActual.BeneficiosRep,
                IdsUsuarios = IdsUsuariosNuevoHogar,
                NombresUsuarios = new List<string>(hogarActual.NombresUsuarios)
            };

            foreach (var usuario in usuariosAuxMadre.OrderBy(x => hogarActual.IdsUsuarios.IndexOf(x.Id)))
            {
                if(usuario.Email == hogarActual.Id)
                {
                    // Each placeholder is stored before the group itself, so it remains even if
                    // the group insert below fails. Errors here are not caught and reach the
                    // caller.
                    var usuarioBalanceInicial = await CosmosDb.AgregarItem(new Usuario()
                    { Nombre = usuario.Nombre, Email = hogarNuevo.Id }, 
                    hogarNuevo.Id).ConfigureAwait(false);
                    IdsUsuariosNuevoHogar.Add(usuarioBalanceInicial.Id);
                }
                else
                {
                    IdsUsuariosNuevoHogar.Add(usuario.Id);
                }
            }

            Hogar hogarAgregado = null;
            try
            {
                hogarAgregado
                = await CosmosDb.AgregarItem(hogarNuevo, hogarNuevo.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only a failure of the group insert becomes a message.
                validacion.Mensaje = ex.Message;
                return validacion;
            }
            validacion.Validado = true;
            validacion.Hogar = hogarAgregado;
            return validacion;
        }

        /// <summary>
        /// Optionally renames the current group and marks it Historico, then duplicates it without
        /// movements, then stores one opening-balance movement in the new group. gastos must not be
        /// empty, because its latest Fecha becomes the new movement's date.
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> CrearNuevoHogarBalanceActual(
            Hogar hogarActual, List<Gasto> gastos, string nombreNuevoHogar, string nombreCambiarHogarActual = "")
        {
            var validacion = new ClasesAux.ValidacionHogar { Validado = false };

            // The previous name and flag are kept for the rollback and for the error messages.
            string auxNombreAct = hogarActual.Nombre;
            bool auxHistoricoAct = hogarActual.Historico;

            if (!string.IsNullOrEmpty(nombreCambiarHogarActual))
            {
                hogarActual.Nombre = nombreCambiarHogarActual;
                hogarActual.Historico = true;
                try
                {
                    var v = await CosmosDb.ActualizarItem(hogarActual, hogarActual.Id).ConfigureAwait(false);
                    // The stored copy is passed to App.ActualizarHogar_HogaresUsuarioAutenticado.
                    App.ActualizarHogar_HogaresUsuarioAutenticado(v);
                }
                catch (Exception ex)
                {
                    // The in-memory name and Historico flag are rolled back here.
                    hogarActual.Nombre = auxNombreAct;
                    hogarActual.Historico = auxHistoricoAct;
                    validacion.Mensaje = $"Cambio de nombre del grupo de '{auxNombreAct}' a '{nombreCambiarHogarActual}': {ex.Message}";
                    return validacion;
                }
            }

            // The duplicate is built from hogarActual, which already carries the new name and
            // Historico flag when a rename took place.
            var validacionDuplicado = await CosmosDb.CrearDuplicadoHogarSinMovimientos(hogarActual, nombreNuevoHogar).ConfigureAwait(false);
            if (!validacionDuplicado.Validado)
            {
                if (string.IsNullOrEmpty(nombreCambiarHogarActual))
                {
                    validacion.Mensaje = "Creación del nuevo grupo: " + validacionDuplicado.Mensaje;
                }
                else
                {
                    // The rename is not undone in the database when the duplicate fails, so the
                    // message tells the user that it already happened.
                    validacion.Mensaje = $"Creación del nuevo grupo " +
                        $"(en el proceso se alcanzó a cambiar el nombre del grupo '{auxNombreAct}' a '{nombreCambiarHogarActual}'): " + validacionDuplicado.Mensaje;
                }
                
                return validacion;
            }
            // The balance is computed with the current group's member ids; they are mapped to the
            // new group's ids right after.
            var gastoBalancear = CosmosDb.GetGastoBalancear(validacionDuplicado.Hogar.Id, gastos,
                ConstApp.NombreMovimientoBalanceInicial, gastos.Max(x => x.Fecha));
            // Position i of the new group's IdsUsuarios is the copy of position i of the current
            // group's, so each entry is pointed at the new group's member.
            foreach (var distribucion in gastoBalancear.Pagos.Concat(gastoBalancear.Beneficios))
            {
                // An id that is not in the current group's list (index -1) is left as it is.
                int i = hogarActual.IdsUsuarios.IndexOf(distribucion.IdUsuario);
                if (i >= 0)
                    distribucion.IdUsuario = validacionDuplicado.Hogar.IdsUsuarios[i];
            }
            try
            {
                // If this insert fails, the new group and any rename stay stored; only the message
                // reports the failure.
                await CosmosDb.AgregarItem(gastoBalancear, validacionDuplicado.Hogar.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                validacion.Mensaje = "Creación del movimiento con el balance incial para el nuevo grupo: " + ex.Message;
                return validacion;
            }
            validacion.Validado = true;
            validacion.Hogar = validacionDuplicado.Hogar;
            // NuevoNombre is set only on full success, together with the new group.
            validacion.NuevoNombre = nombreNuevoHogar;
            return validacion;
        }

        /// <summary>
        /// The password is hashed with a salt before the lookup, so both branches store the hash.
        /// An e-mail already present, for example a placeholder created by an invitation, is
        /// completed in place rather than created again.
        /// </summary>
        public static async Task<Usuario> CrearUsuarioRegistrado(Usuario usuarioNuevo)
        {
            usuarioNuevo.Password = CryptoUtils.HashString(usuarioNuevo.Password);
            // Looks the e-mail up as a partition key, since users are stored partitioned by Email.
            var usuario = await GetItemByPartitionKey<Usuario>(usuarioNuevo.Email).ConfigureAwait(false);
            if (usuario == null)
            {
                // Created directly instead of through AgregarItem, so a conflict is not retried
                // and a CosmosException reaches the caller unwrapped.
                var response = await GetCosmosContainer<Usuario>(true).CreateItemAsync(usuarioNuevo,
                    new PartitionKey(usuarioNuevo.Email)).ConfigureAwait(false);
                return response.Resource;
            }
            else
            {
                // Only the name and the hashed password are overwritten; the stored user keeps its
                // id and every other field, such as pending Solicitudes.
                usuario.Nombre = usuarioNuevo.Nombre;
                usuario.Password = usuarioNuevo.Password;
                return await ActualizarItem(usuario, usuario.Email).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Esta función ya se hace de manera secuencia, por lo que al salir devuelve el error de haberlo en algún gasto
        /// </summary>
        /// <returns>El id del gasto con el error, en caso que queden usuarios con id repetidos por lo que no estaría realizado bien
        /// el cambio en la tabla Hogares (ReemplazarUsuarioHogar > idsUsuarios)</returns>
        public static async Task<string> ActualizarIdsUsuariosEnGastos(string idHogar, string idUsuarioExistente, string idUsuarioNuevo)
        {
            string error = string.Empty;
            // Reads every movement in the group's partition.
            var gastos = await CosmosDb.GetGastosHogar(idHogar).ConfigureAwait(false);

            foreach (var gasto in gastos)
            {
                // Only movements that mention the old id are written back.
                bool debeActualizarGasto = false;

                for (int i = 0; i < gasto.Pagos.Count; i++)
                {
                    if (gasto.Pagos[i].IdUsuario == idUsuarioExistente)
                    {
                        gasto.Pagos[i].IdUsuario = idUsuarioNuevo;
                        debeActualizarGasto = true;
                    }
                }

                for (int i = 0; i < gasto.Beneficios.Count; i++)
                {
                    if (gasto.Beneficios[i].IdUsuario == idUsuarioExistente)
                    {
                        gasto.Beneficios[i].IdUsuario = idUsuarioNuevo;
                        debeActualizarGasto = true;
                    }
                }

                if (debeActualizarGasto)
                {
                    // Each movement is saved in the partition named by its own IdHogar.
                    var gastoActualizado = await CosmosDb.ActualizarItem(gasto, gasto.IdHogar).ConfigureAwait(false);
                    if (gastoActualizado == null)
                    {
                        error = gasto.Id;
                        break;
                    }
                    App.ActualizarGasto_IdsHogaresGastos(gastoActualizado);
                }
            }
            // An empty string means every changed movement was saved; ReemplazarUsuarioHogar
            // checks its length.
            return error;
        }

        /// <summary>
        /// Devuelve el hogar actualizado
        /// </summary>
        public static async Task<Hogar> RemoverReemplazosIdUsuarioEnProcesoEnHogar(string idHogar, string idUsuarioExistente, string idUsuarioNuevo)
        {
            // Reads a fresh copy of the group rather than reusing the caller's, then removes the
            // entry built from the same two ids joined by a comma, in the same order
            // ReemplazarUsuarioHogar added it.
            var hogar = await GetItem<Hogar>(idHogar, idHogar).ConfigureAwait(false);
            hogar.ReemplazosIdUsuarioEnProceso.Remove(idUsuarioExistente + "," + idUsuarioNuevo);
            return await ActualizarItem(hogar, hogar.Id).ConfigureAwait(false);
        }

        /// <summary>
        /// Three writes in order: save the group with an in-progress entry and the swapped id,
        /// rewrite the movements, then remove the entry. If the movements step fails, the entry
        /// stays in ReemplazosIdUsuarioEnProceso, recording the unfinished replacement.
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> ReemplazarUsuarioHogar(string idHogar, string idUsuarioExistente, string idUsuarioNuevo)
        {
            var validacionHogar = new ClasesAux.ValidacionHogar { Validado = false };

            // A missing group throws here and is not converted into a message.
            var hogar = await GetItem<Hogar>(idHogar, idHogar).ConfigureAwait(false);
            // The entry format "existing,new" must match the one removed in
            // RemoverReemplazosIdUsuarioEnProcesoEnHogar.
            hogar.ReemplazosIdUsuarioEnProceso.Add(idUsuarioExistente + "," + idUsuarioNuevo);

            Utils.ReemplazarIdUsuarioEnHogar(hogar, idUsuarioNuevo, idUsuarioExistente);

            Hogar hogarAct;
            // Any exception from the update is folded into the same null path as a null result, so
            // both give the same message.
            try
            {
                hogarAct = await ActualizarItem(hogar, hogar.Id).ConfigureAwait(false);
            }
            catch
            {
                hogarAct = null;
            }
            if (hogarAct == null)
            {
                validacionHogar.Mensaje = "No se logró realizar el cambio inicial en la tabla de grupos";
                return validacionHogar;
            }

            // Uses the id of the stored copy, which is the same group that was just updated.
            var resp = await CosmosDb.ActualizarIdsUsuariosEnGastos(hogarAct.Id, idUsuarioExistente, idUsuarioNuevo).ConfigureAwait(false);
            if (resp.Length > 0)
            {
                validacionHogar.Mensaje = "Actualización del integrante en el movimiento '" + resp + "'";
                return validacionHogar;
            }

            var hogarAux = await CosmosDb.RemoverReemplazosIdUsuarioEnProcesoEnHogar(idHogar, idUsuarioExistente, idUsuarioNuevo).ConfigureAwait(false);
            validacionHogar.Hogar = hogarAux;
            validacionHogar.Validado = true;
            return validacionHogar;
        }

        /// <summary>
        /// Same query shape as GetItemsByIds with the group's member ids; it runs across partitions
        /// because users are stored by e-mail.
        /// </summary>
        public static async Task<List<Usuario>> GetUsuariosHogar(Hogar hogar)
        {
            var usuarios = new List<Usuario>();
            var client = GetCosmosContainer<Usuario>();

            var queryable = new QueryDefinition("SELECT * FROM c WHERE " + "ARRAY_CONTAINS(@IdsUsuarios, c.id)").WithParameter("@IdsUsuarios", hogar.IdsUsuarios);
            FeedIterator<Usuario> resultSet = client.GetItemQueryIterator<Usuario>(
                queryable, requestOptions: null);
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                usuarios.AddRange(response.Resource);
            }
            return usuarios;
        }

        /// <summary>
        /// With no query text and a partition key, every movement of the group is read;
        /// MaxItemCount = -1 lets the service size the pages.
        /// </summary>
        public static async Task<List<Gasto>> GetGastosHogar(string idHogar)
        {
            var gastos = new List<Gasto>();
            var client = GetCosmosContainer<Gasto>();

            FeedIterator<Gasto> resultSet = client.GetItemQueryIterator<Gasto>(
                requestOptions: new QueryRequestOptions() { MaxItemCount = -1, PartitionKey = new PartitionKey(idHogar) });
            while (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync().ConfigureAwait(false);
                gastos.AddRange(response.Resource);
            }
            return gastos;
        }

        /// <summary>
        /// Turns each member's net balance from Utils.CalcularBalanceGastos into one payer entry
        /// and one beneficiary entry. Example: balances A +30, B -20, C -10 give Pagos A 30, B 0, C
        /// 0 and Beneficios A 0, B 20, C 10, and Valor 30.
        /// </summary>
        private static Gasto GetGastoBalancear(string idHogar, List<Gasto> gastos, string nombreGasto, DateTime fechaGasto)
        {
            var distribucion = Utils.CalcularBalanceGastos(gastos, false);

            var gasto = new Gasto
            {
                IdHogar = idHogar,
                Descripcion = nombreGasto,
                Fecha = fechaGasto
            };

            foreach (var item in distribucion)
            {
                var distribucionPago = new DistribucionUsuario
                {
                    IdUsuario = item.Id,
                    NombreUsuario = item.Nombre,
                    ValorUsuario = Math.Abs(item.Valor)
                };
                var distribucionBeneficio = new DistribucionUsuario
                {
                    IdUsuario = item.Id,
                    NombreUsuario = item.Nombre,
                    ValorUsuario = 0
                };

                if (item.Valor > 0)
                {
                    gasto.Pagos.Add(distribucionPago);
                    gasto.Beneficios.Add(distribucionBeneficio);
                }
                else if (item.Valor < 0)
                {
                    // For a negative balance the two objects trade roles: the amount goes to
                    // Beneficios and the zero entry to Pagos.
                    gasto.Beneficios.Add(distribucionPago);
                    gasto.Pagos.Add(distribucionBeneficio);
                }
                else
                {
                    // With a zero balance the same object, worth 0, goes into both lists, so a
                    // change to its IdUsuario shows in both.
                    gasto.Pagos.Add(distribucionPago);
                    gasto.Beneficios.Add(distribucionPago);
                }
            }

            // The movement's total is the sum of the positive balances only.
            gasto.Valor = distribucion.Where(x => x.Valor > 0).Sum(x => x.Valor);

            return gasto;
        }

        /// <summary>
        /// Looks the invited e-mail up; if no user exists, it stores an e-mail-only user as an
        /// unregistered account. After checking for a duplicate invitation and an existing
        /// membership, it optionally links a placeholder member to the invitee, then appends a
        /// Solicitud to the invitee and saves it. Mensaje keeps its default text on an operation
        /// failure and becomes null on success.
        /// </summary>
        public static async Task<ViewModels.ValidacionCrearSolicitud> CrearSolicitud(
            Usuario usuarioSolicitante, string emailUsuarioSolicitar, Hogar hogar, string idUsuarioExistenteNoRegistrado = null)
        {
            var validacion = new ViewModels.ValidacionCrearSolicitud {
                EmailRegistrado = true, Validado = false, MensajeValidacionEsErrValidacion = false, Mensaje = "Creación de la invitación" };

            var usuario = await CosmosDb.GetItemByPartitionKey<Usuario>(emailUsuarioSolicitar).ConfigureAwait(false);
            if (usuario == null)
            {
                validacion.EmailRegistrado = false;
                // Partition key is the e-mail, and no Password is set, so this account counts as
                // unregistered in later calls.
                var usuarioNuevo = await CosmosDb.AgregarItem(new Usuario { Email = emailUsuarioSolicitar }, emailUsuarioSolicitar).ConfigureAwait(false);
                if(usuarioNuevo != null)
                {
                    usuario = usuarioNuevo;
                }
            }
            else if (string.IsNullOrEmpty(usuario.Password))
            {
                validacion.EmailRegistrado = false;
            }
            if (usuario != null)
            {
                if(usuario.Solicitudes.Any(x => x.IdHogar == hogar.Id))
                {
                    validacion.Mensaje = "Ya existe una invitación del e-mail ingresado para este grupo.";
                    // This flag marks the message as a validation problem to show the user, as
                    // opposed to a failed operation.
                    validacion.MensajeValidacionEsErrValidacion = true;
                    validacion.UsuarioNoRegistradoConSolicitudExistente = !validacion.EmailRegistrado;
                }
                else if (hogar.IdsUsuarios.Contains(usuario.Id))
                {
                    validacion.Mensaje = "El usuario asociado al e-mail ingresado ya pertenece a este grupo.";
                    validacion.MensajeValidacionEsErrValidacion = true;
                }
                else
                {
                    bool procederConCreacionSolicitud = true;
                    if (!string.IsNullOrEmpty(idUsuarioExistenteNoRegistrado))
                    {
                        try
                        {
                            // Placeholder members are stored with the group id as partition key,
                            // so they are read with hogar.Id here and saved with their Email
                            // below, which holds the same value.
                            var usuarioNoRegistrado = await CosmosDb.GetItem<Usuario>(idUsuarioExistenteNoRegistrado, hogar.Id);
                            usuarioNoRegistrado.IdUsuarioSolicitudRegistroEnviada = usuario.Id;
                            var usuarioNoRegistradoActualizado = await CosmosDb.ActualizarItem(usuarioNoRegistrado, usuarioNoRegistrado.Email).ConfigureAwait(false);
                            if (usuarioNoRegistradoActualizado == null)
                            {
                                procederConCreacionSolicitud = false;
                            }
                        }
                        catch
                        {
                            // Any failure to read or update the placeholder cancels the invitation
                            // without an exception.
                            procederConCreacionSolicitud = false;
                        }
                    }

                    if (procederConCreacionSolicitud)
                    {
                        usuario.Solicitudes.Add(new Solicitud
                        {
                            EmailUsuarioSolicitante = usuarioSolicitante.Email,
                            NombreUsuarioSolicitante = usuarioSolicitante.Nombre,
                            IdHogar = hogar.Id,
                            NombreHogar = hogar.Nombre,
                            IdUsuarioHogarRegistrar = idUsuarioExistenteNoRegistrado,
                            Fecha = DateTime.UtcNow
                        });
                        var usuarioActualizado = await ActualizarItem(usuario, usuario.Email).ConfigureAwait(false);
                        if (usuarioActualizado != null)
                        {
                            validacion.Validado = true;
                            validacion.Mensaje = null;
                        }
                    }                    
                }
            }
            return validacion;
        }

        /// <summary>
        /// Si retorna null es porque hubo problema con la actualización en base de datos
        /// </summary>
        public static async Task<ClasesAux.ValidacionHogar> AceptarSolicitud(string idHogar, 
            Usuario usuarioAgregarHogar, int indiceSolicitudEnUsuario, string nombreUsuarioDiferente = "")
        {
            // On an invalid group Validado stays false and Mensaje comes from GetEstadoHogar.
            var validacionHogar = new ClasesAux.ValidacionHogar { Validado = false };

            // The group must exist and not be deleted before the user can join it.
            var validacionHogarEstado = await GetEstadoHogar(idHogar).ConfigureAwait(false);

            if (validacionHogarEstado.Validado)
            {
                // A user who is already a member still has the request removed, and the result
                // counts as validated with the group as it is.
                validacionHogar.Hogar = validacionHogarEstado.Hogar;
                if (!validacionHogarEstado.Hogar.IdsUsuarios.Contains(usuarioAgregarHogar.Id))
                {
                    //Agregar nuevo usuario
                    string idUsuarioHogarRegistrarReemplazar = usuarioAgregarHogar.Solicitudes[indiceSolicitudEnUsuario].IdUsuarioHogarRegistrar;
                    if(idUsuarioHogarRegistrarReemplazar == null)
                    {
                        // The id and the name are appended together, so both lists keep the same
                        // positions.
                        validacionHogarEstado.Hogar.IdsUsuarios.Add(usuarioAgregarHogar.Id);
                        // A non-empty nombreUsuarioDiferente replaces the user's own name as the
                        // name shown in this group.
                        validacionHogarEstado.Hogar.NombresUsuarios.Add(string.IsNullOrEmpty(nombreUsuarioDiferente) ? 
                            usuarioAgregarHogar.Nombre : nombreUsuarioDiferente);
                        var hogarActualizadoAgreg = await CosmosDb.ActualizarItem(validacionHogarEstado.Hogar, validacionHogarEstado.Hogar.Id).ConfigureAwait(false);

                        if (hogarActualizadoAgreg == null)
                        {
                            return null;
                        }
                        validacionHogar.Hogar = hogarActualizadoAgreg;
                    }
                    else
                    {
                        // Swaps the placeholder's id for the accepting user's id in the group and
                        // in every movement, through the three-step replacement.
                        var validacionHRepl = await CosmosDb.ReemplazarUsuarioHogar(validacionHogarEstado.Hogar.Id, 
                            idUsuarioHogarRegistrarReemplazar, usuarioAgregarHogar.Id).ConfigureAwait(false);

                        // If the replacement fails, null is returned as for a failed update, and
                        // the request stays.
                        if (validacionHRepl.Validado)
                        {
                            validacionHogar.Hogar = validacionHRepl.Hogar;
                        }
                        else
                        {
                            return null;
                        }
                    }                   
                }
                validacionHogar.Validado = true;
            }
            else
            {
                validacionHogar.Mensaje = validacionHogarEstado.Mensaje;
            }

            //Borrar la solicitud
            usuarioAgregarHogar.Solicitudes.RemoveAt(indiceSolicitudEnUsuario);
            // The request is removed whenever the method gets this far, including when the group
            // was deleted or missing; the result of this save is not checked, and exceptions reach
            // the caller.
            await CosmosDb.ActualizarItem(usuarioAgregarHogar, usuarioAgregarHogar.Email).ConfigureAwait(false);

            if (validacionHogar.Validado)
            {
                // Notifies the other members once the join is validated, including when the user
                // already belonged to the group.
                await CosmosDb.CrearConfirmaciones(usuarioAgregarHogar, validacionHogarEstado.Hogar,
                    Confirmacion.TipoConfirmacion.AceptacionHogar).ConfigureAwait(false);
            }

            return validacionHogar;
        }

        /// <summary>
        /// Adds a Confirmacion to every real member of the group except the user who triggered it,
        /// and saves each member one at a time. Placeholders are skipped because their Email equals
        /// the group id. An exception stops the loop and leaves the earlier members saved.
        /// </summary>
        public static async Task CrearConfirmaciones(Usuario usuarioConfirmacion, Hogar hogar, Confirmacion.TipoConfirmacion tipo)
        {
            var usuariosHogar = await GetUsuariosHogar(hogar).ConfigureAwait(false);
            foreach (var usuario in usuariosHogar.Where(x => x.Email != hogar.Id))
            {
                if (usuario.Id != usuarioConfirmacion.Id)
                {
                    usuario.Confirmaciones.Add(new Confirmacion
                    {
                        Tipo = tipo,
                        IdNuevoUsuario = usuarioConfirmacion.Id,
                        IdHogar = hogar.Id,
                        NombreHogar = hogar.Nombre,
                        NombreNuevoUsuario = usuarioConfirmacion.Nombre,
                        EmailNuevoUsuario = usuarioConfirmacion.Email,
                        Fecha = DateTime.UtcNow
                    });
                    await CosmosDb.ActualizarItem(usuario, usuario.Email).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Removes one notification by its position: a Solicitud when the type is Solicitud,
        /// otherwise a Confirmacion. The removal happens in memory before the save, so the object
        /// stays changed even when the save fails and false is returned.
        /// </summary>
        public static async Task<bool> BorrarNotificacion(Usuario usuario, int indiceNotificacionEnUsuario,
            ModelsPages.TipoNotificacion tipoNotificacion)
        {
            if (tipoNotificacion == ModelsPages.TipoNotificacion.Solicitud)
            {
                // An index outside the list throws here, before the try, and is not turned into
                // false.
                usuario.Solicitudes.RemoveAt(indiceNotificacionEnUsuario);
            }
            else
            {
                usuario.Confirmaciones.RemoveAt(indiceNotificacionEnUsuario);
            }
            try
            {
                await CosmosDb.ActualizarItem(usuario, usuario.Email).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
