using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Models.Local;
using SQLite;

namespace CuentasClaras.Services
{
    /// <summary>
    /// Local SQLite store for parameters, groups (Hogar) and expenses (Gasto).
    /// </summary>
    public class LocalDb
    {
        private readonly SQLiteAsyncConnection _database;

        public LocalDb(string dbPath)
        {
            _database = new SQLiteAsyncConnection(dbPath);
            // The constructor blocks until the tables exist, so no query runs against a missing
            // table.
            _database.CreateTableAsync<Parametro>().Wait();
            _database.CreateTableAsync<Hogar>().Wait();
            _database.CreateTableAsync<Gasto>().Wait();
        }

        // Gestion de la tabla Parametros

        public Task<List<Parametro>> GetParamsAsync()
        {
            return _database.Table<Parametro>().ToListAsync();
        }

        /// <summary>
        /// Guardar o actualizar un parámetro
        /// </summary>
        public async Task<int?> SaveParamAsync(Parametro.LlaveParam llave, string valor)
        {
            Parametro parametro = await GetParamByLlave(llave).ConfigureAwait(false);
            // A row whose value is blank is treated as absent, and a new Parametro is built
            // instead of reusing it.
            if (parametro == null || string.IsNullOrWhiteSpace(parametro.Valor))
            {
                parametro = new();
            }
            parametro.Llave = llave;
            parametro.Valor = valor;
            // The return value is the number of affected rows, not the row id.
            return await _database.InsertOrReplaceAsync(parametro).ConfigureAwait(false);
        }

        //Recupera un parámetro del celular por su LLave unica
        public Task<Parametro> GetParamByLlave(Parametro.LlaveParam llaveParam)
        {
            Task<Parametro> retorno = _database.Table<Parametro>()
                .Where(x => x.Llave == llaveParam)
                .FirstOrDefaultAsync();

            // Reading Result blocks the caller until the query completes. A missing key yields an
            // empty Parametro, never null.
            if (retorno.Result == null)
            {
                return Task.Run(() => new Parametro());
            }

            return retorno;
        }

        //Gestiona la tabla Hogar

        /// <summary>
        /// Reemplaza la tabla Hogar con los datos recibidos.
        /// </summary>
        /// <param name="hogares">Lista de Hogar a insertar</param>
        public async Task ReemplazarHogaresAsync(List<Hogar> hogares)
        {
            // An empty or null list leaves the current groups untouched. It does not clear the
            // table.
            if (hogares == null || hogares.Count == 0)
            {
                return;
            }

            // The delete and insert share one transaction, so a failed insert restores the
            // previous groups.
            await _database.RunInTransactionAsync(conn =>
            {
                conn.DeleteAll<Hogar>();
                conn.InsertAll(hogares);
            });
        }

        /// <summary>
        /// Devuelve todos los hogares almacenados.
        /// </summary>
        public Task<List<Hogar>> GetHogaresAsync()
        {
            return _database.Table<Hogar>().ToListAsync();
        }

        /// <summary>
        /// Devuelve todos los Gastos de un Hogar por Id.
        /// </summary>
        public Task<List<Gasto>> GetGastosHogarAsync(string idHogar)
        {
            return _database.Table<Gasto>()
                          .Where(g => g.IdHogar == idHogar)
                          .ToListAsync();
        }

        //Gestion generica de tablas

        /// <summary>
        /// Guardar un item generico
        /// </summary>
        public async Task SaveItemAsync<T>(T item) where T : BaseModel
        => await _database.InsertAsync(item).ConfigureAwait(false);

        /// <summary>
        /// Eliminar un item generico
        /// </summary>
        public async Task DeleteItemAsync<T>(T item) where T : BaseModel
        => await _database.DeleteAsync(item).ConfigureAwait(false);

        /// <summary>
        /// Eliminar todos los items de una tabla generico
        /// </summary>
        public async Task DeleteAllAsync<T>() where T : BaseModel
        => await _database.DeleteAllAsync<T>().ConfigureAwait(false);
    }
}
