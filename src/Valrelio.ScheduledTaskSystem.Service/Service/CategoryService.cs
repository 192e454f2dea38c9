/*
 * Refreshes the stored attribute data for categories whose record has not been updated for over a
 * month. For each category it fetches the attribute list from the search page API and maps it to
 * AttributeDto. It then fetches each attribute's values by name and attaches them. The result is
 * serialized to JSON in AttributeData and UpdateTime is stamped. All records are saved in one
 * repository call at the end. There is no try/catch, so an exception from any API call ends the
 * run before anything is saved.
 */
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using Nest;
using ZenleDor.DataCenter.HttpApi.IApi;
using ZenleDor.DataCenter.Model;
using ServiceStack;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class CategoryService : ICategoryService
{
    private readonly ILogger<CategoryService> _logger;
    private readonly ElasticClient _elasticsearchClient;
    private readonly ICategoryAttributeDataRepository _categoryAttributeDataRepository;
    private readonly ISearchPageApi _searchPageApi;
    private readonly IMapper _mapper;

    public CategoryService(ILogger<CategoryService> logger,ElasticClient elasticsearchClient, ICategoryAttributeDataRepository categoryAttributeDataRepository, ISearchPageApi searchPageApi, IMapper mapper)
    {
        _logger = logger;
        _elasticsearchClient = elasticsearchClient;
        _categoryAttributeDataRepository = categoryAttributeDataRepository;
        _searchPageApi = searchPageApi;
        _mapper = mapper;
    }


    /// <summary>
    /// 分类下的属性数据维护：
    /// 每个月更新属性数据，不使用elasticsearch
    /// </summary>
    public async Task UpdateCategoryAttributeData()
    {
        //更新1个月未更新的分类属性
        List<CategoryAttributeData> overMonthNotUpdatedList = await _categoryAttributeDataRepository.GetOverMonthNotUpdatedList();
        // Calls run one after another: one attribute request per category, plus one value request
        // per attribute, so a category with 10 attributes costs 11 calls.
        foreach (var categoryAttributeData in overMonthNotUpdatedList)
        {
            AttributeSyncParameter attributeSyncParameter = new AttributeSyncParameter() { CategoryID = categoryAttributeData.CategoryID };
            var attributeRes = await _searchPageApi.GetAttributeSyncV2Async(attributeSyncParameter);
            // When the response is null or has no attributes, the record keeps its old
            // AttributeData and UpdateTime.
            if (attributeRes != null && !attributeRes.Attributes.IsNullOrEmpty())
            {
                //更新对应分类的属性
                var attributeDto = _mapper.Map<List<AttributeDto>>(attributeRes.Attributes);
                foreach (var attribute in attributeDto)
                {
                    #region 更新属性对应的属性值
                    var attributeValueSearchParameter = new AttributeSyncParameterV2()
                    {
                        CategoryID=categoryAttributeData.CategoryID,
                        AttrName=attribute.AttributeName
                    };
                    var attrValues = await _searchPageApi.GetAttrValueByNameAsync(attributeValueSearchParameter);
                    // If no values come back, the attribute keeps whatever List the mapping gave
                    // it and is still included in the JSON.
                    if (attrValues != null && !attrValues.AttributesValues.IsNullOrEmpty())
                    {
                        attribute.List = _mapper.Map<List<AttributeValueDto>>(attrValues.AttributesValues);
                    }
                    #endregion
                }
                // The whole DTO list, values included, replaces the previous JSON rather than
                // being merged with it.
                categoryAttributeData.AttributeData = attributeDto.ToJson();
                categoryAttributeData.UpdateTime = DateTime.Now;
            }
        }
        // The full list is passed, including records that were left unchanged above.
        await _categoryAttributeDataRepository.UpdateByList(overMonthNotUpdatedList);
    }
}
