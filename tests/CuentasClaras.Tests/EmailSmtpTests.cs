using CuentasClaras.ClasesAux;
using CuentasClaras.Models;
using CuentasClaras.Services;
using System.Text.RegularExpressions;
using Xunit;

namespace CuentasClaras.Tests;

/// <summary>Services/EmailSmtp.cs against the SMTP stand-in that stubs/serve.sh starts.</summary>
public class EmailSmtpTests
{
    [Fact]
    public async Task EnviarEmailConCodigo_LlegaElCodigo_YOtpServiceLoAcepta()
    {
        Entorno.Preparar();
        var email = $"otp-{Guid.NewGuid():N}@correo.example";

        // With reemplazarOtp true, the placeholder in the body is swapped for a generated code.
        var validacion = await EmailSmtp.EnviarEmail(email, "Código", $"Tu código es {OtpService.ClaveReemplazarOtp}", reemplazarOtp: true);

        Assert.True(validacion.Validado, validacion.Mensaje);
        var correo = Assert.Single(Correos.Para(email));
        // Groups[1] is empty when the body has no six-digit code, which NotEmpty then reports.
        var codigo = Regex.Match(correo.Cuerpo, @"Tu código es (\d{6})").Groups[1].Value;
        Assert.NotEmpty(codigo);
        Assert.Equal(OtpService.ValidacionCodigoCorrecto, await OtpService.ValidateOtpAsync(codigo));
    }

    [Fact]
    public async Task EnviarEmailBalance_LlevaCadaIntegranteConSuValor_YElDetalleSiSePide()
    {
        // The balance mail runs with a signed-in user in App's static state, as in the app.
        App.UsuarioAutenticado = new Usuario { Id = "a", Nombre = "Ana" };
        var email = $"balance-{Guid.NewGuid():N}@correo.example";
        var gasto = new Gasto { Descripcion = "Mercado", Valor = 30000, Fecha = new DateTime(2026, 3, 1) };
        gasto.Pagos.Add(new DistribucionUsuario { IdUsuario = "a", NombreUsuario = "Ana", ValorUsuario = 30000 });
        gasto.Pagos.Add(new DistribucionUsuario { IdUsuario = "b", NombreUsuario = "Beto", ValorUsuario = 0 });
        gasto.Beneficios.Add(new DistribucionUsuario { IdUsuario = "a", NombreUsuario = "Ana", ValorUsuario = 15000 });
        gasto.Beneficios.Add(new DistribucionUsuario { IdUsuario = "b", NombreUsuario = "Beto", ValorUsuario = 15000 });
        // Balances are given, not computed here: Ana paid 30000 and took 15000, giving +15000;
        // Beto paid 0 and took 15000, giving -15000.
        var balances = new List<UsuarioNombreValor> { new() { Id = "a", Nombre = "Ana", Valor = 15000 }, new() { Id = "b", Nombre = "Beto", Valor = -15000 } };

        await EmailSmtp.EnviarEmailBalance(new Hogar { Nombre = "Casa" }, [gasto], balances, email, new ParamsEnviarEmailBalance());
        // Same mail again, this time asking for each expense's detail.
        await EmailSmtp.EnviarEmailBalance(new Hogar { Nombre = "Casa" }, [gasto], balances, email, new ParamsEnviarEmailBalance { IncluirDetalleMovimientos = true });

        // Correos orders by file name with the newest last, so index 0 is the mail without detail.
        var correos = Correos.Para(email);
        Assert.Equal(2, correos.Count);
        Assert.Contains("Balance del grupo 'Casa'", correos[0].Asunto);
        // Positive balances show in green with a plus sign and "." as the thousands separator;
        // negative ones show in red with a minus.
        Assert.Contains("<b>Ana</b>: <span style='color: green'>+$15.000", correos[0].Cuerpo);
        Assert.Contains("<b>Beto</b>: <span style='color: red'>-$15.000", correos[0].Cuerpo);
        Assert.DoesNotContain("Mercado", correos[0].Cuerpo);
        // The detail line gives the expense date day first, then the description in bold and the
        // amount.
        Assert.Contains("01/03/2026 - <b>Mercado</b>: $30.000", correos[1].Cuerpo);
    }
}
