/*
 * Loads pending facturas and permisos and saves each attempt's result with Dapper on PostgreSQL,
 * opening a fresh connection per query. Pending means nextaction is not Done, and rows come in id
 * order.
 */
using Alpha.Scrap.AfipShared.Models;
using Dapper;
using Npgsql;
using System.Collections.Generic;
using System.Linq;

namespace Alpha.Scrap.AfipShared
{
    /// <summary>Facturas y permisos pendientes (nextaction no es Done) en PostgreSQL (schema.sql).</summary>
    public class ScrapDA
    {
        /// <summary>
        /// The enum is stored as a number, and Done is its fourth member, so this reads nextaction
        /// &lt;&gt; 3.
        /// </summary>
        static readonly string Pendiente = "nextaction <> " + (int)AfipScrapNextAction.Done;
        readonly string ConnectionString;

        public ScrapDA(string connectionString)
        {
            ConnectionString = connectionString;
        }

        NpgsqlConnection Conexion => new NpgsqlConnection(ConnectionString);

        /// <summary>
        /// Tabla goes into the SQL text, so only the fixed names below are passed to it. For
        /// example, ("facturas", 2) returns the two pending rows with the lowest ids.
        /// </summary>
        List<T> Pendientes<T>(string Tabla, int Cantidad) =>
            Conexion.Query<T>($"SELECT * FROM {Tabla} WHERE {Pendiente} ORDER BY id LIMIT @Cantidad", new { Cantidad }).ToList();

        void Update(string Tabla, ScrapReportableActionBase Modelo) =>
            Conexion.Execute($"UPDATE {Tabla} SET nextaction = @NextAction, lastattempt = @LastAttempt, resultmessage = @ResultMessage WHERE id = @Id", Modelo);

        public List<FacturaModel> GetFacturasPendientes(int cantidad) => Pendientes<FacturaModel>("facturas", cantidad);

        public List<FacturaModel> GetFacturasPendientes(PermisoEmbarqueModel permiso) =>
            Conexion.Query<FacturaModel>($"SELECT * FROM facturas JOIN permisofacturas ON facturaid = id WHERE permisoid = @Id AND {Pendiente} ORDER BY id", permiso).ToList();

        public List<PermisoEmbarqueModel> GetPermisosPendientes(int cantidad) => Pendientes<PermisoEmbarqueModel>("permisos", cantidad);

        public void UpdateFactura(FacturaModel factura) => Update("facturas", factura);

        public void UpdatePermiso(PermisoEmbarqueModel permiso) => Update("permisos", permiso);
    }
}
