/*
 * Checks the conversions between NoPos operation and person models and Webfeel claim models. It
 * covers request types written as text and read back, how an unknown eligibility maps in each
 * response shape, and how patient contacts map to typed Paciente fields.
 */
using Zenmevo.NoPos.Models;
using Zenmevo.NoPos.Models.Persons;
using Operation = Zenmevo.NoPos.Models.Operation;
using Claims = Zenmevo.Webfeel.Models.Claims;

namespace Zenmevo.NoPos.Tests;

public class WebfeelBindingsTests
{
    /// <summary>
    /// The type stored in AuthorizationRequests.RequestType is read back through RequestTypeDB, and
    /// a cancellation only accepts a stored AUTHORIZATION.
    /// </summary>
    [Fact]
    public void Each_request_carries_the_type_that_is_stored_and_read_back()
    {
        var auth = new Operation.AuthorizationRequest { RequestID = 4 };
        var eleg = new Operation.ElegibilityRequest().ToWebfeelRequest();
        var cancel = new Operation.CancellationRequest { AuthorizationID = 4, AuthorizationRequest = auth }.ToWebfeelRequest();

        Assert.Equal("AUTHORIZATION", auth.ToWebfeelRequest().RequestTypeDB);
        // The type is recovered only from the stored RequestTypeDB text, the way a record read
        // back from storage would carry it.
        Assert.Equal(Claims.RequestType.ELEGIBILITY, new Claims.ElegibilityRequest { RequestTypeDB = eleg.RequestTypeDB }.RequestType);
        // The cancellation's nested AuthorizationRequest is converted too and keeps RequestID 4.
        Assert.Equal(Claims.RequestType.AUTHORIZATION, cancel.AuthorizationRequest.RequestType);
        Assert.Equal(4, cancel.AuthorizationRequest.RequestID);
    }

    [Fact]
    public void An_unknown_eligibility_reads_false_as_eligibility_and_stays_unknown_as_authorization()
    {
        var response = new Claims.AuthorizationResponse { ElegibilityStatus = null, ResponseMessage = "sin respuesta" };

        // A null ElegibilityStatus becomes false in the eligibility response but stays null in the
        // authorization response.
        Assert.False(response.ToNoPosElegibilityResponse().ElegibilityStatus);
        Assert.Null(response.ToNoPosAuthorizationResponse().ElegibilityStatus);
        Assert.Equal("sin respuesta", response.ToNoPosAuthorizationResponse().Message);
    }

    [Fact]
    public void Patient_contacts_go_to_the_paciente_fields_by_type_and_back()
    {
        var patient = new Patient
        {
            Identifiers = [], Coverages = [],
            Contacts = [new Contact { Type = ContactType.MOBILE, Value = "11" }, new Contact { Type = ContactType.EMAIL, Value = "a@b.c" }],
        };

        var paciente = patient.ToPaciente();
        var back = paciente.ToPatient();

        Assert.Equal(("a@b.c", "11", (string?)null), (paciente.Email, paciente.TelefonoCelular, paciente.TelefonoParticular));
        // Contacts come back EMAIL before MOBILE although they went in the other way round, so the
        // input order is not kept.
        Assert.Equal(["EMAIL:a@b.c", "MOBILE:11"], back.Contacts.Select(c => c.Type + ":" + c.Value));
    }
}
