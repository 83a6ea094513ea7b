/*
 * A local SQLite row that stores one setting as a LlaveParam key and a text value, under an
 * auto-incremented id.
 */
using SQLite;

namespace CuentasClaras.Models.Local
{
    public class Parametro
    {
#pragma warning disable CS8618
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }   // Clave primaria  

        public LlaveParam Llave { get; set; }
        public string Valor { get; set; }

        /// <summary>
        /// sqlite-net stores enums as integers by default, so reordering or inserting members would
        /// change which stored rows each key matches.
        /// </summary>
        public enum LlaveParam
        {
            UsuarioDispositivoEmail,
            UsuarioDispositivoJwt,
            UltimoHogarVisitado,
            PageSesion
        }
    }
}
