using CuentasClaras.Models;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>Groups made as a person makes them, for the tests that need one.</summary>
static class Grupos
{
    /// <summary>Creates a group through DetalleHogarPage, as the signed-in user.</summary>
    public static Hogar Crear(string nombre)
    {
        var vm = Flujo.VistaModelo<DetalleHogarViewModel>(Entorno.Abrir(() => new DetalleHogarPage(true, new Hogar { BeneficiosRep = true })).CurrentPage);
        vm.Hogar.Nombre = nombre;
        vm.Hogar.Descripcion = "Gastos de " + nombre;
        Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Ocurrio("GuardarCompletado"));
        return vm.Hogar;
    }

    /// <summary>A group of the signed-in user with a member without account, Pedro, added from its page.</summary>
    public static (Hogar Hogar, HogarViewModel Vm) CrearConPedro()
    {
        var hogar = Crear("Casa");
        var vm = AbrirHogar(hogar);
        Flujo.Ejecutar(vm, vm.AgregarUsuarioNoRegistradoCommand, "Pedro");
        return (hogar, vm);
    }

    /// <summary>Opens the group's page, which loads its movements and balance.</summary>
    public static HogarViewModel AbrirHogar(Hogar hogar) =>
        Flujo.VistaModelo<HogarViewModel>(Entorno.Abrir(() => new HogarPage(hogar)).CurrentPage);

    public static DetalleHogarViewModel AbrirDetalle(Hogar hogar, List<Gasto> gastos = null) =>
        Flujo.VistaModelo<DetalleHogarViewModel>(Entorno.Abrir(() => new DetalleHogarPage(false, hogar, gastos)).CurrentPage);

    /// <summary>A movement written straight to the store: paid by the first, shared by all equally.</summary>
    public static Gasto Gasto(Hogar hogar, string descripcion, double valor, DateTime fecha, int pagador = 0)
    {
        var gasto = new Gasto { IdHogar = hogar.Id, Descripcion = descripcion, Valor = valor, Fecha = fecha };
        for (int i = 0; i < hogar.IdsUsuarios.Count; i++)
        {
            gasto.Pagos.Add(new DistribucionUsuario { IdUsuario = hogar.IdsUsuarios[i], NombreUsuario = hogar.NombresUsuarios[i], ValorUsuario = i == pagador ? valor : 0 });
            gasto.Beneficios.Add(new DistribucionUsuario { IdUsuario = hogar.IdsUsuarios[i], NombreUsuario = hogar.NombresUsuarios[i], ValorUsuario = valor / hogar.IdsUsuarios.Count });
        }
        return CosmosDb.AgregarItem(gasto, hogar.Id).Result;
    }

    /// <summary>A registered user joins the stored group, as an accepted invitation leaves it.</summary>
    public static Hogar Unir(Hogar hogar, Usuario usuario)
    {
        var actual = Leer(hogar);
        actual.IdsUsuarios.Add(usuario.Id);
        actual.NombresUsuarios.Add(usuario.Nombre);
        return CosmosDb.ActualizarItem(actual, hogar.Id).Result;
    }

    public static Hogar Leer(Hogar hogar) => CosmosDb.GetItem<Hogar>(hogar.Id, hogar.Id).Result;
}
