using CuentasClaras.Models;
using CuentasClaras.Services;
using Xunit;

namespace CuentasClaras.Tests;

/// <summary>Services/CosmosDb.cs against the Cosmos DB stand-in that stubs/serve.sh starts.</summary>
public class CosmosDbTests
{
    static string Unico(string nombre) => $"{nombre}-{Guid.NewGuid():N}@correo.example";

    [Fact]
    public async Task Usuario_SeLeePorParticionYPorId_SoloEnSuParticion()
    {
        string emailAna = Unico("ana"), emailBeto = Unico("beto");
        var ana = await CosmosDb.AgregarItem(new Usuario { Nombre = "Ana", Email = emailAna }, emailAna);
        var beto = await CosmosDb.AgregarItem(new Usuario { Nombre = "Beto", Email = emailBeto }, emailBeto);

        Assert.Equal(ana.Id, (await CosmosDb.GetItemByPartitionKey<Usuario>(ana.Email)).Id);
        Assert.Equal(beto.Id, (await CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email)).Id);
        Assert.Equal(beto.Email, (await CosmosDb.GetItemById<Usuario>(beto.Id)).Email);
        var encontrado = await CosmosDb.GetItemDetalleEncontrado<Usuario>(ana.Id, ana.Email);
        Assert.True(encontrado.Encontrado);
        Assert.Equal("Ana", encontrado.BaseModel.Nombre);

        // The right id in the wrong partition counts as not found, not as a failed read.
        var otraParticion = await CosmosDb.GetItemDetalleEncontrado<Usuario>(ana.Id, beto.Email);
        Assert.False(otraParticion.Encontrado);
        Assert.False(otraParticion.OtroErrorLectura);
        Assert.Null(await CosmosDb.GetItemByPartitionKey<Usuario>(Unico("nadie")));
    }

    [Fact]
    public async Task Hogar_SeEncuentraPorIntegrante_YGastoPorPagoParcial()
    {
        var idUsuario = Guid.NewGuid().ToString();
        var hogar = new Hogar { Nombre = "Casa", IdsUsuarios = [idUsuario, "otro"], NombresUsuarios = ["Ana", "Beto"] };
        await CosmosDb.AgregarItem(hogar, hogar.Id);
        var gasto = new Gasto { IdHogar = hogar.Id, Descripcion = "Mercado", Valor = 10 };
        gasto.Pagos.Add(new DistribucionUsuario { IdUsuario = idUsuario, NombreUsuario = "Ana", ValorUsuario = 10 });
        await CosmosDb.AgregarItem(gasto, hogar.Id);

        // Households are found by membership in IdsUsuarios.
        Assert.Equal(hogar.Id, Assert.Single(await CosmosDb.GetHogaresUsuario(idUsuario)).Id);
        Assert.True(await CosmosDb.UsuarioEstaEnGastosHogar(hogar.Id, idUsuario));
        // "otro" is a household member but appears in no payment, so membership alone doesn't
        // count.
        Assert.False(await CosmosDb.UsuarioEstaEnGastosHogar(hogar.Id, "otro"));
    }

    [Fact]
    public async Task AgregarDosVeces_TomaOtroId_YBorrarLoQuita()
    {
        var hogar = new Hogar { Nombre = "Casa" };
        var primero = await CosmosDb.AgregarItem(hogar, hogar.Id);
        // The id is copied before the second add, so the comparison doesn't depend on whether
        // AgregarItem returns the same instance.
        var idPrimero = primero.Id;

        var segundo = await CosmosDb.AgregarItem(hogar, hogar.Id);

        Assert.NotEqual(idPrimero, segundo.Id);
        // For a household both id and partition key are its id.
        Assert.True(await CosmosDb.BorrarItem<Hogar>(segundo.Id, segundo.Id));
        Assert.False((await CosmosDb.GetItemDetalleEncontrado<Hogar>(segundo.Id, segundo.Id)).Encontrado);
        // Deleting the second item must leave the first one readable.
        Assert.True((await CosmosDb.GetItemDetalleEncontrado<Hogar>(idPrimero, idPrimero)).Encontrado);
    }
}
