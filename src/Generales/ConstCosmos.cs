/*
 * Holds the Cosmos DB endpoint and database name, plus the parameter codes, and maps a model type
 * to its container name. Each version code is a prefix plus a platform suffix, as in "Version" +
 * "Uwp" = "VersionUwp".
 */
using CuentasClaras.Models;
using System;
using System.Data.Common;

namespace CuentasClaras.Generales;

class ConstCosmos
{
    public const string Url = "https://cosmos-cuentas.example:443/";
    public const string DatabaseId = "GastosHogar";

    public const string Parametro_VersionUwp = "VersionUwp";
    public const string Parametro_VersionAndroid = "VersionAndroid";
    public const string Parametro_VersionPrefijo = "Version";
    public const string Parametro_VersionSufijoUwp = "Uwp";
    public const string Parametro_VersionSufijoAndroid = "Android";

    /// <summary>
    /// Compares simple type names, so any class named Usuario, Hogar, Gasto or ParametroApp maps,
    /// whatever its namespace. Every other type yields null.
    /// </summary>
    public static string? CollectionCosmosId<T>()
    {
        if (typeof(T).Name == typeof(Usuario).Name) return "Usuarios";
        if (typeof(T).Name == typeof(Hogar).Name) return "Hogares";
        if (typeof(T).Name == typeof(Gasto).Name) return "Gastos";
        if (typeof(T).Name == typeof(ParametroApp).Name) return "ParametrosApp";
        return null;
    }
}
