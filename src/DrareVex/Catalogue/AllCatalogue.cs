/*
 * Declares four enums with no logic: shelves, what a pick selects, the level a pick applies at,
 * and a food-making filter.
 */
using System.Collections.Generic;

namespace DrareVex.Catalogue {
	internal enum Shelf {
		Build,
		Craft,
		Take
	}

	internal enum Pick {
		All,
		Favorites,
		List,
		Category,
		MaterialFamily,
		Material,
		Kind,
		Station,
		Family,
		Member
	}

	internal enum PickLevel {
		Family,
		Member,
		Kind,
		Item,
		Group
	}

	internal enum FoodMaking {
		Any,
		PreparedDishes,
		SimpleFoods
	}
}
