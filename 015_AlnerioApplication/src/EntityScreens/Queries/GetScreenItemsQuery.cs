/*
 * Declares the request for one screen's items: a screen id sent through the mediator and answered
 * with a list of item DTOs.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.EntityScreens.Queries;

public record GetScreenItemsQuery(Guid ScreenId) : IRequest<List<EntityScreenItemDto>>;
