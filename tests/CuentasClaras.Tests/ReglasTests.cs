/*
 * Unit tests of standalone helpers: per-member balance, closest-text suggestion, string encryption
 * and the signed currency converter. NuevoGasto builds a movement from tuples, each giving one
 * member's payment and benefit, in the same order in Pagos and Beneficios.
 */
using System.Collections.ObjectModel;
using CuentasClaras.Converters;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using Xunit;

namespace CuentasClaras.Tests;

public class ReglasTests
{
    static Gasto NuevoGasto(params (string id, string nombre, double pago, double beneficio)[] partes) => new()
    {
        Pagos = new ObservableCollection<DistribucionUsuario>(partes.Select(p => new DistribucionUsuario { IdUsuario = p.id, NombreUsuario = p.nombre, ValorUsuario = p.pago })),
        Beneficios = new ObservableCollection<DistribucionUsuario>(partes.Select(p => new DistribucionUsuario { IdUsuario = p.id, NombreUsuario = p.nombre, ValorUsuario = p.beneficio })),
    };

    [Fact]
    public void CalcularBalanceGastos_SumaNetoPorIntegrante_YPoneAlUsuarioPrimero()
    {
        App.UsuarioAutenticado = new Usuario { Id = "b" };
        var gastos = new List<Gasto>
        {
            NuevoGasto(("a", "Ana", 30000, 10000), ("b", "Beto", 0, 10000), ("c", "Caro", 0, 10000)),
            NuevoGasto(("a", "Ana", 0, 5000), ("b", "Beto", 10000, 5000), ("c", "Caro", 0, 0)),
        };

        // Ana paid 30000 and received 10000 + 5000, net +15000; Beto paid 10000 and received
        // 15000, net -5000; Caro received 10000, net -10000; the signed-in Beto comes first with
        // ConstApp.SufijoTu.
        var balance = Utils.CalcularBalanceGastos(gastos, true);

        Assert.Equal(new[] { "b", "a", "c" }, balance.Select(x => x.Id));
        Assert.Equal(new[] { -5000d, 15000d, -10000d }, balance.Select(x => x.Valor));
        Assert.Equal("Beto" + ConstApp.SufijoTu, balance[0].Nombre);
        Assert.Equal("Ana", balance[1].Nombre);
    }

    [Fact]
    public void TextoMasParecido_PrefiereElQueEmpiezaYElMasCorto_SinIguales()
    {
        var textos = new List<string> { "Pago del mercado", "Mercado semanal", "Mercado", "Merc" };

        // "Pago del mercado" contains the text but doesn't start with it, and "Merc" equals it
        // ignoring case and is skipped, so the shortest text that starts with it, "Mercado", wins.
        Assert.Equal("Mercado", Utils.TextoMasParecido("merc", textos));
        // "Mercado" equals the input ignoring case, so "Mercado semanal" is chosen instead.
        Assert.Equal("Mercado semanal", Utils.TextoMasParecido("mercado", textos));
        Assert.Equal("", Utils.TextoMasParecido("luz", textos));
        // Neither text with no match nor a blank input yields a suggestion.
        Assert.Equal("", Utils.TextoMasParecido(" ", textos));
    }

    [Fact]
    public void Cifrado_DaOtroTextoCadaVez_YSeDescifra()
    {
        var primero = CryptoUtils.EncryptString("123456");

        // Two encryptions of the same text differ, yet each decrypts back to it.
        Assert.NotEqual(primero, CryptoUtils.EncryptString("123456"));
        Assert.Equal("123456", CryptoUtils.DecryptString(primero));
    }

    [Fact]
    public void ValorConSigno_VacioVuelveACero()
    {
        var convertidor = new CurrencyConverterMas();

        // Empty text converts back to decimal zero; formatting 1500 and converting it back returns
        // a long 1500.
        Assert.Equal(decimal.Zero, convertidor.ConvertBack("", typeof(double), null, null));
        Assert.Equal(1500L, convertidor.ConvertBack(convertidor.Convert(1500d, typeof(string), null, null), typeof(double), null, null));
    }
}
