/*
 * Requests a payment method list; IncludeInactive defaults to false.
 */
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Queries;

public record ListPaymentMethodsQuery(bool IncludeInactive = false)
    : IRequest<List<PaymentMethodDto>>;
